namespace GuiKit.Composited
{
	/// <summary>
	/// UI Automation control type of a view; values are the UIA control type ids.
	/// </summary>
	public enum ControlType
	{
		None = 0,
		Button = 50000,
		Unknown = 50025,
	}
}
