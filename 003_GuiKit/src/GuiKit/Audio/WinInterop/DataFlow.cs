namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// EDataFlow.
	/// </summary>
	public enum DataFlow {
		Render = 0,
		Capture = 1,
		All = 2,
	}
}
