namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// STGM access values accepted by IMMDevice.OpenPropertyStore.
	/// </summary>
	public enum StorageAccess {
		Read = 0,
		Write = 1,
		ReadWrite = 2,
	}
}
