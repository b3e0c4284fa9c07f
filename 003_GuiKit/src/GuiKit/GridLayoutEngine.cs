/*
 * Measures and places child elements on a grid. Measure and Layout each build a fresh GridSizer
 * from the layout and the available size. Layout uses the grid's desired size to align the whole
 * grid by the layout's gravity and padding. It then walks rows and columns, adding resolved sizes
 * and spacing, and hands each occupied cell's bounds to its element.
 */
#region usings
#endregion
namespace GuiKit
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public static class GridLayoutEngine
	{
	    private static GridSizer CreateSizer(IGridLayout This, double parentWidth, double parentHeight)
	    {
	        return new GridSizer(This, parentWidth, parentHeight);
	    }
		public static Size Measure(IGridLayout This, double parentWidth, double parentHeight)
		{
			return CreateSizer(This, parentWidth, parentHeight).ComputeSize();
		}

		public static void Layout(IGridLayout This, Rectangle newPosition)
		{
			var me = CreateSizer(This, newPosition.Width, newPosition.Height);
			var desiredSize = me.ComputeSize();
			Rectangle cellBounds;
			double left, top;
			switch (This.Gravity & Gravity.HorizontalMask)
			{
				case Gravity.Right:
					// The left edge is set so the desired width ends at the right border; e.g.
					// Right 300, width 100 and padding 5 give left 205.
					left = newPosition.Right - desiredSize.Width + This.Padding.Left;
					break;
				case Gravity.CenterHorizontal:
					left = (newPosition.Left + newPosition.Right)/2d - desiredSize.Width/2d + This.Padding.Left;
					break;
				default:
					left = newPosition.Left + This.Padding.Left;
					break;
			}
			switch (This.Gravity & Gravity.VerticalMask)
			{
				case Gravity.Bottom:
					top = newPosition.Bottom - desiredSize.Height + This.Padding.Top;
					break;
				case Gravity.CenterVertical:
					top = (newPosition.Top + newPosition.Bottom)/2d - desiredSize.Height/2d + This.Padding.Top;
					break;
				default:
					top = newPosition.Top + This.Padding.Top;
					break;
			}
			var y = top;
			for (var j = 0; j < me.RowCount; j++)
			{
				var x = left;
				var height = me.RowMetrics[j].resolvedSize;
                for (var i = 0; i < me.ColumnCount; i++)
				{
					var width = me.ColumnMetrics[i].resolvedSize;

					var item = me.CellAt(i, j);
					var element = item.FirstElement;
					if (element != null)
					{
						cellBounds = new Rectangle(x, y, width, height);
						// A spanned cell grows by each extra column's resolved size plus one
						// spacing per gap; e.g. columns 40 and 60 with spacing 4 give 104. The
						// span must not run past ColumnMetrics.
						for (var k = 1; k < element.ColumnSpan; k++)
							cellBounds.Width += This.ColumnSpacing + me.ColumnMetrics[i + k].resolvedSize;
						for (var l = 1; l < element.RowSpan; l++)
							cellBounds.Height += This.RowSpacing + me.RowMetrics[j + l].resolvedSize;
						// The cell's gravity takes its horizontal part from the column and its
						// vertical part from the row, unless the element sets its own.
						var gravity = me.ColumnMetrics[i].gravity & Gravity.HorizontalMask | me.RowMetrics[j].gravity & Gravity.VerticalMask;
						if (element.GravityOverride != Gravity.None)
							gravity = element.GravityOverride;
						var el_size = element.Measure(cellBounds.Width, cellBounds.Height);
						cellBounds = cellBounds.ApplyGravity(el_size, gravity);
                        element.Layout(cellBounds);
					}
					// x moves on even for empty cells, so every column keeps its offset.
					x += width + This.ColumnSpacing;
				}
				y += height + This.RowSpacing;
			}
		}
	}
}
