namespace GuiKit
{
	/// <summary>
	/// An entry of a Menu: an item, a separator or a submenu.
	/// </summary>
	public abstract class MenuBase
	{
		/// <summary>
		/// The menu that contains this entry, or null.
		/// </summary>
		public Menu Owner { get; internal set; }

		public object Tag { get; set; }

		public bool Enabled { get; set; } = true;

		public bool Hidden { get; set; }

		/// <summary>
		/// A condition fixed when the menu is built; false leaves the entry out.
		/// </summary>
		public bool OnlyIf { get; set; } = true;

		internal bool IsShown
		{
			get { return !Hidden && OnlyIf; }
		}
	}
}
