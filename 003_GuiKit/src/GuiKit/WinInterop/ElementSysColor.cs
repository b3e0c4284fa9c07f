namespace GuiKit.WinInterop
{
	/// <summary>
	/// GetSysColor indexes.
	/// </summary>
	public enum ElementSysColor
	{
		BtnText = 18,
	}
}
