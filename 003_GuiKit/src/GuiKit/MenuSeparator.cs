namespace GuiKit
{
	/// <summary>
	/// A line between groups of menu entries. Separators at either end of a menu or next to one
	/// another are not shown.
	/// </summary>
	public class MenuSeparator : MenuBase
	{
		public MenuSeparator()
		{
		}
	}
}
