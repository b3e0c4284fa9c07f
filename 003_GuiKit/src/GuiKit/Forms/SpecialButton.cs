namespace GuiKit.Forms
{
	/// <summary>
	/// A button that shows a glyph instead of its text.
	/// </summary>
	public enum SpecialButton
	{
		None,
		UpArrow,
		DownArrow,
		LeftArrow,
		RightArrow,
		DropDownArrow,
		Detail,
		Up = UpArrow,
		MoveUp = UpArrow,
		Down = DownArrow,
		MoveDown = DownArrow,
		DropDown = DropDownArrow,
		Dropdown = DropDownArrow,
		AddDropdown = DropDownArrow,
		PopupMenu = DropDownArrow,
		MacroMenu = DropDownArrow,
	}
}
