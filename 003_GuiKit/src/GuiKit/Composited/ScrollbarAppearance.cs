namespace GuiKit.Composited
{
	/// <summary>
	/// How a Scrollbar is drawn. A zero TrackThickness or MinThumbSize means the natural size of
	/// the Track or Thumb drawable.
	/// </summary>
	public class ScrollbarAppearance
	{
		public IDrawable Track { get; set; }

		public IDrawable Thumb { get; set; }

		public double TrackThickness { get; set; }

		public double MinThumbSize { get; set; }

		/// <summary>
		/// Draws a one-pixel line in BorderColor along the inner edge of the bar.
		/// </summary>
		public bool Border { get; set; }

		public Color BorderColor { get; set; } = Color.DarkGray;
	}
}
