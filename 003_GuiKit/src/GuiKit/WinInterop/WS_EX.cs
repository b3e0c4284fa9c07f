namespace GuiKit.WinInterop
{
	/// <summary>
	/// Extended window styles.
	/// </summary>
	[System.Flags]
	public enum WS_EX : uint
	{
		CONTROLPARENT = 0x00010000,
	}
}
