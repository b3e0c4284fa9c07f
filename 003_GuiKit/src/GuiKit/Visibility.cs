namespace GuiKit
{
	/// <summary>
	/// Whether a layout element is shown; a gone element takes no space in its container.
	/// </summary>
	public enum Visibility
	{
		Visible,
		Gone,

		VISIBLE = Visible,
	}
}
