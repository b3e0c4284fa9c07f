namespace GuiKit.WinInterop
{
	/// <summary>
	/// GetWindow relationship codes.
	/// </summary>
	public enum GetWindowType : uint
	{
		GW_CHILD = 5,
	}
}
