namespace GuiKit
{
	/// <summary>
	/// Horizontal fills each row left to right before the next row; Vertical fills columns.
	/// </summary>
	public enum GridLayoutDirection
	{
		Horizontal,
		Vertical,
	}
}
