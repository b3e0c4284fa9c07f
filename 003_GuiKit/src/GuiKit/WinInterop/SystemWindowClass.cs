namespace GuiKit.WinInterop
{
	/// <summary>
	/// Names of the window classes the system registers for its controls.
	/// </summary>
	public static class SystemWindowClass
	{
		public const string ComboBox = "COMBOBOX";
	}
}
