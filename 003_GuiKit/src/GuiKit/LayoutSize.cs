namespace GuiKit
{
	/// <summary>
	/// The size a container settled on for an element; its constants are the special values of
	/// LayoutElement.Width and Height.
	/// </summary>
	public struct LayoutSize
	{
		public const double Fill = -1;
		public const double Wrap = -2;
		public const double Content = -2;

		public double Width;
		public double Height;

		public LayoutSize(double width, double height)
		{
			Width = width;
			Height = height;
		}

		public static implicit operator Size(LayoutSize s) => new Size(s.Width, s.Height);

		public static implicit operator LayoutSize(Size s) => new LayoutSize(s.Width, s.Height);
	}
}
