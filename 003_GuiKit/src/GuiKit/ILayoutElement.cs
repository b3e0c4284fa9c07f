namespace GuiKit
{
	/// <summary>
	/// An element that the layout engines can measure and place. Width and Height hold a size, or
	/// -1 to fill the parent, or -2 to wrap the content.
	/// </summary>
	public interface ILayoutElement
	{
		double Width { get; }
		double Height { get; }
		bool Gone { get; }
		Gravity GravityOverride { get; }
		int ColumnSpan { get; }
		int RowSpan { get; }
		/// <summary>
		/// The size a container decided for this element during its measure pass.
		/// </summary>
		LayoutSize LayoutSize { get; set; }
		Size Measure(double parentWidth, double parentHeight);
		void Layout(Rectangle newPosition);
	}
}
