/*
 * Lays its subviews out along one axis. Both measuring and placing are passed to
 * LinearLayoutEngine with the current orientation, spacing and padding.
 */
namespace GuiKit.Composited
{
	/// <summary>
	/// Places its subviews in a row or a column, Spacing apart.
	/// </summary>
	public class LinearLayout : LayoutContainer
	{
		Orientation orientation;
		double spacing;

		public LinearLayout(Orientation orientation)
		{
			this.orientation = orientation;
		}

		public Orientation Orientation
		{
			get { return orientation; }
			// A new axis changes the size the container needs, so measure and layout both run
			// again.
			set { orientation = value; OnMeasureAndLayoutChanged(); }
		}

		public double Spacing
		{
			get { return spacing; }
			set { spacing = value; OnMeasureAndLayoutChanged(); }
		}

		protected override Size OnMeasure(double parentWidth, double parentHeight)
		{
			return LinearLayoutEngine.Measure(SubViews, orientation, spacing, Padding, parentWidth, parentHeight);
		}

		public override void LayoutSubviews()
		{
			// Gravity is passed only here; measuring ignores it.
			LinearLayoutEngine.Layout(SubViews, orientation, spacing, Padding, Gravity, ContentBounds);
		}
	}
}
