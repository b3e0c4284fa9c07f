namespace GuiKit
{
	/// <summary>
	/// The mouse cursor shapes the toolkit can show.
	/// </summary>
	public enum CursorKind
	{
		Arrow,
		Busy,
		ResizeHorizontal,
		ResizeVertical,
		SizeWE = ResizeHorizontal,
		HorzResize = ResizeHorizontal,
	}
}
