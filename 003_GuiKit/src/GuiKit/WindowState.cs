namespace GuiKit
{
	/// <summary>
	/// How a top-level window is shown.
	/// </summary>
	public enum WindowState
	{
		Normal,
		Minimized,
		Maximized,
	}
}
