using System.Collections.Generic;

namespace GuiKit.Forms
{
	/// <summary>
	/// Places its subviews in the cells of a grid, filling rows (or columns) in LayoutDirection
	/// order.
	/// </summary>
	public class GridLayout : ViewGroup, IGridLayout
	{
		IEnumerable<GridMetrics> columns;
		IEnumerable<GridMetrics> rows;
		GridLayoutDirection layoutDirection;
		double columnSpacing;
		double rowSpacing;

		/// <summary>
		/// Null derives the count from the children (only for the axis not being filled).
		/// </summary>
		public IEnumerable<GridMetrics> Columns
		{
			get { return columns; }
			set { columns = value; OnMeasureAndLayoutChanged(); }
		}

		public IEnumerable<GridMetrics> Rows
		{
			get { return rows; }
			set { rows = value; OnMeasureAndLayoutChanged(); }
		}

		public GridLayoutDirection LayoutDirection
		{
			get { return layoutDirection; }
			set { layoutDirection = value; OnMeasureAndLayoutChanged(); }
		}

		public double ColumnSpacing
		{
			get { return columnSpacing; }
			set { columnSpacing = value; OnMeasureAndLayoutChanged(); }
		}

		public double RowSpacing
		{
			get { return rowSpacing; }
			set { rowSpacing = value; OnMeasureAndLayoutChanged(); }
		}

		IEnumerable<ILayoutElement> IGridLayout.SubViews => SubViews;

		protected override Size OnMeasure(double parentWidth, double parentHeight)
		{
			return GridLayoutEngine.Measure(this, parentWidth, parentHeight);
		}

		protected override void OnLayout(Rectangle newPosition)
		{
			base.OnLayout(newPosition);
			GridLayoutEngine.Layout(this, newPosition);
		}
	}
}
