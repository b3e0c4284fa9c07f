namespace GuiKit.Audio.WinInterop {
	public enum AUDCLNT_SHAREMODE {
		SHARED = 0,
		EXCLUSIVE = 1,
	}
}
