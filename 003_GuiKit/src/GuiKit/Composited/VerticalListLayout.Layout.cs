/*
 * Yields layouts for the list items that overlap the bounds, top to bottom, from the item at the
 * top edge. y starts at that item's offset, so the first item may begin above bounds.Top.
 */
namespace GuiKit.Composited
{
	using System.Collections.Generic;

	public partial class VerticalListLayout : IListLayout
	{
		IEnumerable<ListItemLayout> _Layout(Rectangle bounds)
		{
			var index = ItemAt(bounds.Top);

			if (index < 0)
				index = 0;

			var y = CalculateYOffset(index);
			var y_end = bounds.Bottom;
			var width = bounds.Width;

			// Take the maximum content width, if available.
			if (_fixedContentWidth.HasValue)
				width = System.Math.Max(bounds.Width, _fixedContentWidth.Value);

			var zero_height = 0d;
			// With a fixed item height, the snapped height is computed once and used for every
			// item.
			if (_fixedItemHeight != 0)
				zero_height = SnapExtensions.Snap(_fixedItemHeight, this._listview.PixelScale);

			while (y <= y_end && index < _itemCount)
			{
				if (_fixedItemHeight == 0)
					zero_height = _itemOffsets[index + 1] - _itemOffsets[index];

				yield return new ListItemLayout
				{
					item = index,
					position = new Rectangle(0d, y, width, zero_height),
				};

				y += zero_height;
				index++;
			}
		}
	}
}
