namespace GuiKit.Forms
{
	/// <summary>
	/// A label in the bold system font, for the title of a section.
	/// </summary>
	public class TitleLabel : Label
	{
		public TitleLabel(string text) : base(text)
		{
			Font = SystemMetrics.BoldSystemFont;
		}
	}
}
