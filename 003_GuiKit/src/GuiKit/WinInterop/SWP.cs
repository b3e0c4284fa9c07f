namespace GuiKit.WinInterop
{
	/// <summary>
	/// SetWindowPos flags.
	/// </summary>
	[System.Flags]
	public enum SWP : uint
	{
		NOZORDER = 0x0004,
	}
}
