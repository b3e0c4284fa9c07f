namespace GuiKit
{
	/// <summary>
	/// Text of a tooltip: a heading and a longer description.
	/// </summary>
	public class TooltipInfo
	{
		public TooltipInfo(string title, string description)
		{
			Title = title;
			Description = description;
		}

		public string Title { get; set; }

		public string Description { get; set; }
	}
}
