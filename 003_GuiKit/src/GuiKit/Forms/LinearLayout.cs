/*
 * A row or column container that keeps only the orientation and spacing and hands measuring and
 * placing of its subviews to LinearLayoutEngine, together with its padding and gravity. Changing
 * either setting asks for a new measure and layout.
 */
namespace GuiKit.Forms
{
	/// <summary>
	/// Places its subviews in a row or a column, Spacing apart.
	/// </summary>
	public class LinearLayout : ViewGroup
	{
		public const double Fill = -1;
		public const double Wrap = -2;

		Orientation orientation;
		double spacing;

		// A column unless told otherwise
		public LinearLayout() : this(Orientation.Vertical)
		{
		}

		public LinearLayout(Orientation orientation)
		{
			this.orientation = orientation;
		}

		public Orientation Orientation
		{
			get { return orientation; }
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

		protected override void OnLayout(Rectangle newPosition)
		{
			base.OnLayout(newPosition);
			// The base layout runs first, then the engine places the children inside newPosition.
			LinearLayoutEngine.Layout(SubViews, orientation, spacing, Padding, Gravity, newPosition);
		}
	}
}
