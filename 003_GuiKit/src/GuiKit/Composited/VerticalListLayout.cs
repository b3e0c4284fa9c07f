/*
 * Keeps vertical positions for a virtual list and answers which items fall in a range, where an
 * item sits and how keyboard steps and page moves land. Items either share FixedItemHeight, when
 * it is non-zero, and positions are computed by multiplying, or each has its own height from the
 * site's provider, held as cumulative offsets in _itemOffsets. ReloadItems builds that state, and
 * InsertItem, DeleteItem and RemeasureItem keep it up to date one item at a time.
 */
using System;
using System.Collections.Generic;

namespace GuiKit.Composited
{
	/// <summary>
	/// This class manages a cached scrolling virtual list of items that are arranged vertically.
	/// </summary>
	public partial class VerticalListLayout : IListLayout
	{
		IListLayoutSite _listview;
		/// <summary>
		/// Used only when FixedItemHeight is 0: it holds item count + 1 entries, item i spans
		/// offsets[i] to offsets[i + 1], and the last entry equals _totalHeight. Heights 20, 30 and
		/// 10 give [0, 20, 50, 60].
		/// </summary>
		public List<double> _itemOffsets = new List<double>();
		public double _totalHeight;
		public int _itemCount;
		double _fixedItemHeight;
		double? _fixedContentWidth;

		public VerticalListLayout()
		{
		}

		public void SetSite(IListLayoutSite listview)
		{
			_listview = listview;
		}

		public int CurrentItemCount
		{
			get { return _itemCount; }
		}

		public void StartUpdates()
		{
		}

		public void EndUpdates()
		{
		}

		public void ReloadItems()
		{
			_itemCount = _listview.Provider.GetItemCount();
			_totalHeight = 0;
			if (_fixedItemHeight != 0)
			{
				_totalHeight += _fixedItemHeight.Snap(_listview.PixelScale) * _itemCount;
			}
			else
			{
				_itemOffsets.Clear();

				for (int i = 0; i < _itemCount; i++)
				{
					_itemOffsets.Add(_totalHeight);
					var height = _listview.Provider.GetItemHeight(i).Snap(_listview.PixelScale);
					_totalHeight += height;
				}
				// Closing entry so the last item's height can be read as a difference, like every
				// other item's.
				_itemOffsets.Add(_totalHeight);
			}
		}

		public void RemeasureItem(int index)
		{
			if (_fixedItemHeight == 0)
			{
				var height = _listview.Provider.GetItemHeight(index).Snap(_listview.PixelScale);
				// With offsets [0, 20, 50, 60], remeasuring item 1 to 40 adds 10 to every later
				// entry, giving [0, 20, 60, 70].
				var existingHight = _itemOffsets[index + 1] - _itemOffsets[index];
				if (height != existingHight)
				{
					for (int i = index + 1; i < _itemOffsets.Count; i++)
						_itemOffsets[i] += height - existingHight;
				}
				_totalHeight += height - existingHight;
			}
		}

		public void InsertItem(int index)
		{
			if (_fixedItemHeight != 0)
			{
				_totalHeight += _fixedItemHeight.Snap(_listview.PixelScale);
			}
			else
			{
				var height = _listview.Provider.GetItemHeight(index).Snap(_listview.PixelScale);

				for (int i = index + 1; i < _itemOffsets.Count; i++)
					_itemOffsets[i] += height;

				// From [0, 20, 50, 60], inserting a 15-high item at 1 shifts entries 2 and up to
				// [0, 20, 65, 75], then inserts 35, giving [0, 20, 35, 65, 75].
				_itemOffsets.Insert(index + 1, _itemOffsets[index] + height);
				_totalHeight += height;
			}
			_itemCount++;
		}

		public void DeleteItem(int index)
		{
			if (_fixedItemHeight != 0)
			{
				_totalHeight -= _fixedItemHeight.Snap(_listview.PixelScale);
			}
			else
			{
				var height = _itemOffsets[index + 1] - _itemOffsets[index];

				// Removing entry index and lowering the rest by the deleted height keeps entries
				// contiguous: deleting item 1 of [0, 20, 50, 60] gives [0, 20, 30].
				_itemOffsets.RemoveAt(index);
				for (int i = index; i < _itemOffsets.Count; i++)
					_itemOffsets[i] -= height;

				_totalHeight -= height;
			}
			_itemCount--;
		}

		public int NavigateStep(int from, int dx, int dy)
		{
			if (dy == 1)
			{
				var n = from + 1;
				return n >= _itemCount ? -1 : n;
			}

			if (dy == -1)
			{
				var n = from - 1;
				return (n < 0) ? -1 : n;
			}

			return -1;
		}

		/// <summary>
		/// Example with fixed height 20 and a page of 100: down from item 10 uses offset 200 and
		/// lands on item 15; up from 10 first moves to 11, so it starts at item 10's bottom edge
		/// (220) and lands on item 6.
		/// </summary>
		public int NavigatePage(int from, int direction, double pageSize)
		{
			if (from == -1)
				return NavigateStep(from, 0, 1);

			if (direction == -1)
				from++;

			var currentYOffset = CalculateYOffset(from);
			var newOffset = currentYOffset + pageSize * direction;
			var item = ItemFromYOffset(newOffset);
			// An offset above the top maps to -1 and moves to the first item (or to the last when
			// paging down).
			if (item == -1)
			{
				if (direction == 1)
					return _itemCount - 1;
				else
					return 0;
			}
			else
			{
				// A page smaller than the current item would land on it again, so a single step is
				// taken instead.
				if (item == from)
					return NavigateStep(from, 0, direction);
				else
					return item;
			}
		}

		public Size ContentSize
		{
			get
			{
				double width = _fixedContentWidth == null ? 0 : _fixedContentWidth.Value;
				return new GuiKit.Size(width, TotalHeight);
			}
		}

		public bool HitTest(Vector pt, out int item)
		{
			item = ItemAt(pt.Y);
			return item >= 0 && item < _itemCount;
		}

		public void OnBoundsChanged()
		{
		}

		public Rectangle GetItemRect(int item)
		{
			return new Rectangle(0, CalculateYOffset(item), _listview.ContentBounds.Width, HeightOfItem(item));
		}

		public IEnumerable<ListItemLayout> GetLayout(Rectangle Bounds)
		{
			int i = ItemAt(Bounds.Top);
			if (i < 0)
				i = 0;

			double y = CalculateYOffset(i);

			double maxOffset = Bounds.Bottom;
			double width = Bounds.Width;

			if (_fixedContentWidth != null)
			{
				width = Math.Max(Bounds.Width, _fixedContentWidth.Value);
			}

			double height = 0;
			if (_fixedItemHeight != 0)
				height = _fixedItemHeight.Snap(_listview.PixelScale);

			// Yields items lazily from the one at Bounds.Top until the running y passes
			// Bounds.Bottom or the items run out.
			while (y <= maxOffset)
			{
				if (i >= _itemCount)
					break;

				if (_fixedItemHeight == 0)
					height = _itemOffsets[i + 1] - _itemOffsets[i];

				yield return new ListItemLayout
				{
					item = i,
					position = new Rectangle(0, y, width, height)
				};
				y += height;
				i++;
			}
		}

		public int ConvertInsertMarker(int target, Gravity edge)
		{
			if (edge == Gravity.Bottom)
				return target + 1;
			else
				return target;
		}

		public double TotalHeight
		{
			get
			{
				return _totalHeight;
			}
		}

		public double CalculateWidth()
		{
			if (_fixedContentWidth != null)
			{
				return _fixedContentWidth.Value;
			}

			double width = 0;
			var n = _listview.Provider.GetItemCount();
			for (int i = 0; i < n; i++)
			{
				var w = _listview.MeasureItem(i).Width;
				if (w > width)
					width = w;
			}

			return width.Snap(_listview.PixelScale);
		}

		/// <summary>
		/// Returns -1 above the top and _itemCount for an offset at or beyond the end; the
		/// variable-height case scans the offsets linearly.
		/// </summary>
		int ItemAt(double yOffset)
		{
			if (yOffset < 0)
				return -1;

			if (_fixedItemHeight != 0)
			{
				int item = (int)(yOffset / _fixedItemHeight.Snap(_listview.PixelScale));
				if (item < _itemCount)
					return item;
			}
			else
			{
				for (int i = 0; i < _itemCount; i++)
				{
					if (yOffset < _itemOffsets[i + 1])
						return i;
				}
			}
			return _itemCount;
		}

		public double CalculateYOffset(int item)
		{
			if (item < 0)
				return 0;

			if (_fixedItemHeight != 0)
				return _fixedItemHeight.Snap(_listview.PixelScale) * item;

			if (_itemOffsets.Count == 0)
				return 0;

			var itemCount = _itemOffsets.Count;
			// Indexes past the end clamp to the last entry, which in variable mode is the total
			// height.
			if (item >= itemCount)
				item = itemCount - 1;
			return _itemOffsets[item];
		}

		public double HeightOfItem(int item)
		{
			if (_fixedItemHeight != 0)
				return _fixedItemHeight.Snap(_listview.PixelScale);

			if (item + 1 >= _itemOffsets.Count)
				return 0;

			return _itemOffsets[item + 1] - _itemOffsets[item];
		}

		public int ListIndexFromYOffset(double yOffset)
		{
			if (yOffset < 0)
				return -1;

			int i;
			if (_fixedItemHeight != 0)
			{
				i = (int)(yOffset / _fixedItemHeight.Snap(_listview.PixelScale));
			}
			else
			{
				// Finds the first entry greater than yOffset and steps back one; if none is
				// greater, i ends at the entry count and is clamped to _itemCount below.
				for (i = 0; i < _itemOffsets.Count; i++)
				{
					if (yOffset < _itemOffsets[i])
					{
						i--;
						break;
					}
				}
			}
			if (i >= _itemCount)
				i = _itemCount;
			return i;
		}

		public int ItemFromYOffset(double yOffset)
		{
			var i = ListIndexFromYOffset(yOffset);

			if (i == -1)
				return -1;
			if (i < 0)
				return NavigateStep(i, 0, 1);
			// An offset past the end maps to the last item through a single upward step.
			if (i == _itemCount)
				return NavigateStep(i, 0, -1);
			return i;
		}

		public double FixedItemHeight
		{
			get
			{
				return _fixedItemHeight;
			}

			set
			{
				// Only stores the value; _totalHeight and the offsets keep their old state until
				// ReloadItems rebuilds them.
				_fixedItemHeight = value;
			}
		}

		public double? ContentWidth
		{
			get
			{
				return _fixedContentWidth;
			}

			set
			{
				_fixedContentWidth = value;
				// The site is asked to refresh its content size and item positions, because the
				// width changes both.
				if (_listview != null)
				{
					_listview.UpdateContentSize();
					_listview.PositionItems();
				}
			}
		}
	}
}
