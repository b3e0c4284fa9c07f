/*
 * Yields the layout of each header and item that overlaps the given bounds, working section by
 * section from the item at the top edge. The starting y comes from the row and column of that
 * first item. Output stops once y passes the bottom or the sections run out.
 */
namespace GuiKit.Composited
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public partial class GridListLayout : IListLayout
	{
		IEnumerable<ListItemLayout> Layout(Rectangle bounds)
		{
			int i = ItemFromPoint(0d, bounds.Top);

			// A negative index from ItemFromPoint is treated as item 0, so layout starts at the
			// first item.
			if (i < 0)
				i = 0;

			int row;
			int column;

			GetSectionNumberOfItem(i, out row, out column);

			var y = CalculateYOffsetOfRow(row, column);

			var y_end = bounds.Bottom;
			// Snaps the row height to the pixel scale once, so every item row advances y by the
			// same snapped amount.
			var item_height = SnapExtensions.Snap(this.RowHeight, this.listview.PixelScale);
			var item_width = this.ColumnWidth;

			while (y <= y_end && row < sections.Count)
			{
				var section = sections[row];

				// Headers occupy a full row.
				if (column == -1)
				{
					yield return new ListItemLayout
					{
						item = section.firstItemIndex - 1,
						position = new Rectangle(0d, y, bounds.Width, this.SectionHeaderHeight),
					};

					y += this.SectionHeaderHeight;
					column++;
					continue;
				}

				// After the last row of a section, move to the next section and start again at its
				// header.
				if (column >= section.columnCount)
				{
					row++;
					column = -1;
					continue;
				}

				for (int col = 0; col < cols; col++)
				{
					// Items are placed column-major within a section. With columnCount 3 and cols
					// 2, row 0 shows items 0 and 3, and row 1 shows items 1 and 4.
					var j = column + col * section.columnCount;
					if (j >= section.itemCount)
						break; // No more items to show.

					yield return new ListItemLayout
					{
						item = section.firstItemIndex + j,
						position = new Rectangle(col * item_width, y, item_width, item_height),
					};
				}

				y += item_height;
				column++;
			}
		}
	}
}
