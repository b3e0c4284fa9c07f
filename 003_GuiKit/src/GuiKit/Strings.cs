namespace GuiKit
{
	/// <summary>
	/// The toolkit's own button captions, through Translation.
	/// </summary>
	public static class Strings
	{
		public static string Cancel => Translation.T(Translation.Keys.DlgCancelButton);
	}
}
