/*
 * Arranges a list's items into a grid split into sections, each section optionally led by a header
 * item, and answers the list's queries for item rectangles, visible layout, hit tests and keyboard
 * or page navigation. CalculateOffets rebuilds the sections from the site's Provider, so SetSite
 * must come first, and the geometry reflects the data only after ReloadItems or EndUpdates;
 * InsertItem and DeleteItem only adjust the count. Within a section items fill down each column:
 * columnCount holds the number of rows, Ceil(itemCount, cols), and item k sits at row k %
 * columnCount, column k / columnCount.
 */
using System;
using System.Collections.Generic;

namespace GuiKit.Composited
{
	public partial class GridListLayout : IListLayout
	{
		/// <summary>
		/// Replaced wholesale by CalculateOffets; every y lookup walks this list summing section
		/// heights.
		/// </summary>
		private List<Section> sections = new List<Section>();
		private IListLayoutSite listview;
		/// <summary>
		/// Counts header items as well as ordinary items, so it matches the provider's total.
		/// </summary>
		private int itemCount;

		public GridListLayout() {
		}

		private int numCols;
		/// <summary>
		/// Column remembered while the focus is on a header, so that stepping down or paging from a
		/// header lands in that column.
		/// </summary>
		private int selectedCell;
		private double autoColWidth;
		private double rowHeight = 40;
		private double sectionHeaderHeight = 40;
		/// <summary>
		/// Stays at this value until SetupCols runs on a bounds change or a NumberOfColumns change.
		/// </summary>
		private int cols = 6;

		public void SetSite(IListLayoutSite listview) {
			this.listview = listview;
		}

		public int CurrentItemCount {
			get { return itemCount; }
		}

		public void StartUpdates() {
		}

		public void EndUpdates() {
			CalculateOffets();
		}

		public void ReloadItems() {
			CalculateOffets();
		}

		public void RemeasureItem(int index) {
		}

		public void InsertItem(int index) {
			itemCount++;
		} 

		public void DeleteItem(int index) {
			itemCount--;
		}

		/// <summary>
		/// A horizontal step takes precedence, so dy is ignored whenever dx is non-zero.
		/// </summary>
		public int NavigateStep(int from, int dx, int dy) {
			if(dx != 0)
				return NavigateStepX(from, dx);
			else
				return NavigateStepY(from, dy);
		}
		
		public int NavigatePage(int from, int direction, double pageSize) {
			if(from<0 || from >= itemCount) {
				if(itemCount == 0)
					return -1;

				return 0;
			}

			Rectangle r = GetItemRect(from);
			// The target is measured from the top of the current item, moved one page up or down.
			double y = r.Top + pageSize * direction;

			double yOffset;
			int sectionIndex = FindSectionForY(y, out yOffset);
			double ySectionOffset = y - yOffset;

			// A target above the content snaps to the top of the first section, and one past the
			// end snaps to the last pixel row of the last section.
			if(sectionIndex < 0) {
				sectionIndex = 0;
				ySectionOffset = 0;
			}
			if(sectionIndex >= sections.Count) {
				sectionIndex = sections.Count - 1;
				ySectionOffset = sections[sectionIndex].height - 1;
			}

			var section = sections[sectionIndex];

			
			// The row is counted within the target section; a negative result means the target y
			// falls in its header.
			int r2 = RowOfSectionItem(ySectionOffset, sectionIndex);

			if(r2 < 0) {
				// Must be in the header
				return section.firstItemIndex -1;
			}

			GetSectionNumberOfItem(from, out int sectionInitialIndex, out int initialSectionRow);

			int startRow;

			// RowOf returns the column of the starting item here; a header start uses the
			// remembered selectedCell instead.
			if(initialSectionRow >= 0) {
				startRow = sections[sectionInitialIndex].RowOf(initialSectionRow);
			}
			else {
				startRow = selectedCell;
			}
			
			// Walks leftward until a column has an item on row r2. For example, with 10 items in 3
			// rows, starting in column 3 and aiming at row 2 gives index 11, which is empty, so
			// column 2 yields index 8.
			for(int col = startRow; col >= 0 ; col--) {
				int index = (col * section.columnCount) + r2;

				if(index < section.itemCount) {
					return section.firstItemIndex + index;
				}
			}
			
			return -1;
		}
		
		public Size ContentSize {
			get {
				// Only the height is reported; the width is left at 0.
				return new Size(0, TotalHeight);
			}
		}

		public bool HitTest(Vector pt, out int item) {
			// Past the last section ItemFromPoint returns itemCount, and above the content it
			// returns -1, so both count as misses.
			item = ItemFromPoint(pt.X, pt.Y);
			return item >= 0 && item < itemCount;
		}

		public void OnBoundsChanged() {
			SetupCols();
		}

		public Rectangle GetItemRect(int item) {
			var pos = CalculatePositionOfItem(item);
			GetSectionNumberOfItem(item, out int section, out int row);
			// A header spans the whole content width at header height, while an ordinary item
			// occupies one ColumnWidth by RowHeight cell.
			if(row < 0) {
				// It's a header.
				return new Rectangle(pos, new Size(listview.ContentBounds.Width, SectionHeaderHeight));
			}
			else {
				return new Rectangle(pos, new Size(ColumnWidth, RowHeight));
			}
		}

		public IEnumerable<ListItemLayout> GetLayout(Rectangle Bounds) {
			// With x = 0 the top item lies in column 0, so its index within the section also
			// equals its grid row.
			int top = ItemFromPoint(0, Bounds.Top);
			if(top < 0)
				top = 0;

			int sectionIndex, row;
			GetSectionNumberOfItem(top, out sectionIndex, out row);

			double y = CalculateYOffsetOfRow(sectionIndex, row);
			double bottom = Bounds.Bottom;

			double rowHeight = RowHeight;
			double colWidth = ColumnWidth;

			// Emits one header or one grid row per pass until y passes the bottom of the bounds;
			// row -1 means the section's header is still pending.
			while(y <= bottom && sectionIndex < sections.Count) {
				var section = sections[sectionIndex];

				if(row == -1) {
					yield return new ListItemLayout {
						item = section.firstItemIndex - 1,
						position = new Rectangle(0, y, Bounds.Width, SectionHeaderHeight)
					};
					y += SectionHeaderHeight;

					row++;
				}
				else if(row >= section.columnCount) {
					sectionIndex++;
					row = -1;
				}
				else {
					// Items
					for(int col = 0; col < cols; col++) {
						// Picks the item of each column on this row; once one column is empty,
						// every later column is empty too, so the loop breaks.
						int index = row + (col * section.columnCount);
						if(index >= section.itemCount)
							break;

						yield return new ListItemLayout {
							item = section.firstItemIndex + index,
							position = new Rectangle((col) * colWidth, y, colWidth, rowHeight)
						};
					}
					y += rowHeight;
					row++;
				}
			}
		}
		
		public int ConvertInsertMarker(int target, Gravity edge) {
			// Dropping on the bottom edge of an item means inserting after it.
			if(edge == Gravity.Bottom) {
				return target + 1;
			}

			return target;
		}

		public double TotalHeight {
			get {
				double h = 0;
				// Recomputed on every call by summing all section heights.
				foreach(var section in sections) {
					h += section.height;
				}

				return h;
			}
		}

		/// <summary>
		/// Integer ceiling division, for example Ceil(10, 4) = 3; b is cols, which AutoCols keeps
		/// at 1 or more.
		/// </summary>
		private static int Ceil(int a, int b) {
			int c = a / b;
			if(a % b != 0) {
				c++;
			}

			return c;
		}

		private void SetSectionMetrics(Section section) {
			section.columnCount = Ceil(section.itemCount, cols);
			// For example, 10 items with cols 4, a header of 40 and rows of 40 give 3 rows and a
			// height of 40 + 3 × 40 = 160.
			section.height = (section.isHeader ? SectionHeaderHeight : 0) + (RowHeight) * section.columnCount;
		}

		private void SetAllSectionMetrics() {
			foreach(var section in sections) {
				SetSectionMetrics(section);
			}
		}


		/// <summary>
		/// Each header item opens a new section whose first item follows the header, so the
		/// header's index is always firstItemIndex - 1. Items before any header form one headerless
		/// first section. For example, H a b H c gives sections (first 1, count 2) and (first 4,
		/// count 1), with itemCount 5.
		/// </summary>
		private void CalculateOffets() {
			sections = new List<Section>();

			var np = listview.Provider;

			int count = np.GetItemCount();

			Section current = null;
			for(int j = 0; j < count; j++) {
				bool isHeader = np.IsHeaderItem(j);

				if(isHeader) {
					current = new Section();
					sections.Add(current);
					current.isHeader = true;
					current.firstItemIndex = j + 1;
				}
				else {
					if(current == null) {
						current = new Section();
						sections.Add(current);
						current.isHeader = false;
						current.firstItemIndex = j;
					}

					current.itemCount++;
				}
			}

			this.itemCount = 0;
			for(int i = 0; i < sections.Count; i++) {
				SetSectionMetrics(sections[i]);
				itemCount += (sections[i].isHeader ? 1 : 0) + sections[i].itemCount;
			}
		}

		private void SetupCols() {
			var old = cols;

			cols = AutoCols;

		
			// Section heights depend on cols, so the metrics are recomputed only when the column
			// count actually changes.
			if(old != cols) {
				SetAllSectionMetrics();
			}
		}

		/// <summary>
		/// An explicit NumberOfColumns wins; otherwise the width is divided by AutoColumnWidth and
		/// floored, with a minimum of 1. For example, a width of 500 with a column width of 120
		/// gives 4.
		/// </summary>
		private int AutoCols {
			get {
				if(NumberOfColumns > 0) {
					return NumberOfColumns;
				}

				int cols = (int)(listview.ContentBounds.Width / autoColWidth);
				if(cols < 1) {
					cols = 1;
				}
				return cols;
			}
		}

		/// <summary>
		/// Sums the heights of the sections above. A negative row yields the section top, where its
		/// header sits, and a section past the end yields the total height.
		/// </summary>
		public double CalculateYOffsetOfRow(int section, int row) {
			if(section < 0)
				return 0;

			double yOffset = 0;

			for(int i = 0; i < section && i < sections.Count; i++) {
				yOffset += sections[i].height;
			}

			if(section >= sections.Count)
				return yOffset;

			if(row < 0)
				return yOffset;

			return yOffset + (sections[section].isHeader ? SectionHeaderHeight : 0) + RowHeight * row;
		}

		/// <summary>
		/// A linear scan. For an item, the row output is its index within the section, not its grid
		/// row; a header reports -1. When nothing matches, it reports sections.Count, which callers
		/// check against.
		/// </summary>
		private bool GetSectionNumberOfItem(int item, out int sectionNumber, out int row) {
			for(int i = 0; i < sections.Count; i++) {
				var section = sections[i];
				if(section.isHeader) {
					if(section.firstItemIndex - 1 == item) {
						sectionNumber = i;
						row = -1;
						return true;
					}
				}

				if(item >= section.firstItemIndex) {
					if(item - section.firstItemIndex < section.itemCount) {
						sectionNumber = i;
						row = item - section.firstItemIndex;
						return true;
					}
				}
			}
			sectionNumber = sections.Count;
			row = -1;
			return false;
		}

		/// <summary>
		/// y is relative to the section top; -1 means the point falls inside the header.
		/// </summary>
		private int RowOfSectionItem(double y, int section) {
			var sectionObj = sections[section];
			if(sectionObj.isHeader) {
				if(y < SectionHeaderHeight) {
					return -1;
				}
				y -= SectionHeaderHeight;
			}
			return (int)(y / RowHeight);
		}

		public Vector CalculatePositionOfItem(int index) {
			if(index < 0)
				return Vector.Zero;

			int section;
			int row;
			if(!GetSectionNumberOfItem(index, out section, out row)) {
				return Vector.Zero;
			}

			var sectionObj = sections[section];

			if(row < 0) {
				// Header row
				return new Vector(0, CalculateYOffsetOfRow(section, -1));
			}

			// ColumnOf gives the grid row and RowOf the column. For example, with 3 rows, index 7
			// sits on row 1 in column 2.
			int rowInSection = sectionObj.ColumnOf(row);
			int colInSection = sectionObj.RowOf(row);

			return new Vector(colInSection * ColumnWidth, CalculateYOffsetOfRow(section, rowInSection));
		}

		/// <summary>
		/// Subtracts each skipped section's height, so on return y is relative to the found
		/// section; otherwise it returns -1.
		/// </summary>
		private int FindSectionForY(ref double y) {
			for(int i = 0; i < sections.Count; i++) {
				var section = sections[i];
				if(y >= 0 && y < section.height) {
					// We're in this section
					return i;
				}

				y = y - section.height;
			}

			return -1;
		}

		public int ItemFromPoint(Vector pt) {
			int idx = FindSectionForY(ref pt.Y);
			if(idx < 0) {
				return -1;
			}

			var section = sections[idx];
			if(section.isHeader) {
				if(pt.Y < SectionHeaderHeight) {
					return section.firstItemIndex - 1;
				}
				else {
					pt.Y -= SectionHeaderHeight;
				}
			}
			int row = (int)(pt.Y / RowHeight);
			int col = (int)(pt.X / ColumnWidth);
			int index = col * section.columnCount + row;

			// A point on an empty cell in a partial last column resolves to the section's last
			// item.
			if(index >= section.itemCount) {
				index = section.itemCount - 1;
			}

			return section.firstItemIndex + index;
		}

		/// <summary>
		/// Uses only the vertical row and ignores x. A header area maps to the section's first
		/// item, or to -1 when the section is empty.
		/// </summary>
		public int CellFromPoint(Vector pt) {
			int idx = FindSectionForY(ref pt.Y);
			if(idx < 0) {
				return -1;
			}

			var section = sections[idx];
			if(section.isHeader) {
				if(pt.Y < SectionHeaderHeight) {
					if(section.itemCount > 0) {
						return section.firstItemIndex;
					}
					else {
						return -1;
					}
				}
				else {
					pt.Y -= SectionHeaderHeight;
				}
			}
			int row = (int)(pt.Y / RowHeight);

			if(row >= section.itemCount) {
				row = section.itemCount - 1;
			}

			return section.firstItemIndex + row;
		}

		/// <summary>
		/// yOffset receives the top of the found section. Past the end, it returns sections.Count
		/// with yOffset set to the total height.
		/// </summary>
		private int FindSectionForY(double y, out double yOffset) {
			yOffset = 0;
			if(y < 0)
				return -1;

			double yOffsetSum = 0;

			for(int i = 0; i < sections.Count; i++) {
				yOffset = yOffsetSum;
				yOffsetSum += sections[i].height;
				if(y < yOffsetSum) {
					return i;
				}
			}

			yOffset = yOffsetSum;
			return sections.Count;
		}

		private int ItemFromPoint(double x, double y) {
			double yOffset;
			int index = FindSectionForY(y, out yOffset);	// virtual index
			if(index < 0)
				return -1;

			// One past the last item, so callers can tell the point lies below all content.
			if(index >= sections.Count) {
				return itemCount;
			}

			return ItemFromPoint(x, y - yOffset, index);
		}

		private int ItemFromPoint(double x, double y, int sectionIndex) {
			var section = sections[sectionIndex];
			if(section.isHeader) {
				if(y < SectionHeaderHeight) {
					return section.firstItemIndex - 1;
				}
				else {
					y -= SectionHeaderHeight;
				}
			}
			int row = (int)(y / RowHeight);
			int col = (int)(x / ColumnWidth);

			int index = col * section.columnCount + row;
			if(index >= section.itemCount) {
				return section.firstItemIndex + section.itemCount - 1;
			}

			return section.firstItemIndex + index;
		}

		/// <summary>
		/// Moves dy rows and crosses sections as needed. Moving up from row 0 of a headed section
		/// lands on its header, and moving down past the last row lands on the next header.
		/// </summary>
		private int NavigateStepY(int from, int dy) {
			int sectionIdx;
			int rowInSection;

			GetSectionNumberOfItem(from, out sectionIdx, out rowInSection);

			
			if(sectionIdx < 0 || sectionIdx >= sections.Count) {
				if(itemCount == 0)
					return -1;

				return 0;
			}

			var section = sections[sectionIdx];

			int row = section.ColumnOf(rowInSection);
			int col = section.RowOf(rowInSection);

			// Starting on a header puts the start on row -1, so a step down enters row 0 in the
			// remembered column.
			if(rowInSection < 0) {
				row = -1;
			}

			if(rowInSection < 0) {
				if(selectedCell < cols) {
					col = selectedCell;
				}
				else {
					col = 0;
				}
			}

			while(sectionIdx >= 0 && sectionIdx < sections.Count) {
				section = sections[sectionIdx];
				if(row == 0 && section.isHeader && dy < 0) {
					return section.firstItemIndex - 1;
				}

				int newRow = row + dy;
				if(newRow < 0) {
					sectionIdx--;
					if(sectionIdx < 0)
						return -1;
					section = sections[sectionIdx];
					// Placing the start on the row just past the end lets the next pass, with dy
					// negative, land on the previous section's last row.
					row = section.columnCount;
					continue;
				}

				if(newRow >= section.columnCount) {
					sectionIdx++;
					row = -1;
					if(sectionIdx < sections.Count) {
						if(sections[sectionIdx].isHeader) {
							return sections[sectionIdx].firstItemIndex - 1;
						}
					}
					continue;
				}

				// Stop at the last column
				int maxCol = col;
				// Counts the occupied columns, for example 10 items in 3 rows give 3 + 1 = 4. A
				// column beyond them is clamped to the last one.
				int lastColX = section.RowOf(section.itemCount);
				if(section.columnCount > 0 && section.itemCount % section.columnCount > 0) {
					lastColX++;
				}
				if(col >= lastColX) {
					maxCol = lastColX - 1;
				}

				int newIdx = newRow + maxCol * section.columnCount;
				if(newIdx >= 0 && newIdx < section.itemCount) {
					return section.firstItemIndex + newIdx;
				}

				// An empty cell keeps stepping in the same direction until an item or a section
				// boundary is reached.
				row = newRow;
			}
			return -1;
		}

		
		private int NavigateStepX(int from, int dx) {
			int sectionIdx;
			int rowInSection;

			GetSectionNumberOfItem(from, out sectionIdx, out rowInSection);

			if(sectionIdx < 0 || sectionIdx >= sections.Count) {
				if(itemCount == 0)
					return -1;

				return 0;
			}

			// On a header, only the remembered column changes, clamped to the range 0 to cols - 1,
			// and no item is returned.
			if(rowInSection < 0) {
				selectedCell += dx;
				if(selectedCell < 0) {
					selectedCell = 0;
				}
				if(selectedCell >= cols) {
					selectedCell = cols - 1;
				}
				return -1;
			}

			var section = sections[sectionIdx];

			if(rowInSection < 0 || rowInSection >= section.itemCount) {
				if(itemCount == 0)
					return -1;

				return 0;
			}

			int row = section.ColumnOf(rowInSection);
			int col = section.RowOf(rowInSection);

			// The column is clamped to the grid rather than wrapping, and an empty target cell
			// returns -1.
			col += dx;
			if(col < 0) {
				col = 0;
			}
			if(col >= cols) {
				col = cols - 1;
			}
			
			int index = row + col * section.columnCount;
			if(index >= 0 && index < section.itemCount) {
				return section.firstItemIndex + index;
			}

			return -1;
		}

		/// <summary>
		/// The width of a column
		/// </summary>
		public double AutoColumnWidth {
			get { return autoColWidth; }
			set {
				// Takes effect only at the next SetupCols, which runs on a bounds change or a
				// NumberOfColumns change.
				autoColWidth = value;
			}
		}

		/// <summary>
		/// Set the number of columns (defaults to zero)
		/// If zero, the number of columns is auto calculated.
		/// </summary>
		public int NumberOfColumns {
			get { return numCols; }
			set {
				this.numCols = value;

				if(listview != null) {
					// Columns are recomputed before the list reloads, so the reload sees the new
					// metrics.
					SetupCols();
					listview.ReloadData();
				}
			}
		}

		/// <summary>
		/// Set the row height
		/// </summary>
		public double RowHeight {
			get { return rowHeight; }
			set {
				rowHeight = value;
				if(listview != null) {
					listview.ReloadData();
				}
			}
		}

		/// <summary>
		/// Get the width of the cell columns
		/// </summary>
		public double ColumnWidth {
			// The content width is split evenly across the columns and snapped to the site's pixel
			// scale.
			get { return (listview.ContentBounds.Width / cols).Snap(listview.PixelScale); }
		}

		/// <summary>
		/// Get or set the height of all section headers
		/// </summary>
		public double SectionHeaderHeight {
			get { return sectionHeaderHeight; }
			set {
				sectionHeaderHeight = value;
				if(listview != null) {
					listview.ReloadData();
				}
			}
		}

		/// <summary>
		/// One run of items after an optional header. columnCount is its number of grid rows.
		/// </summary>
		private sealed class Section
		{
			public bool isHeader;
			public int firstItemIndex;
			public double height;
			public int itemCount;
			public int columnCount;

			/// <summary>
			/// Returns the item's grid row, or -1 for a negative index, which stands for the
			/// header.
			/// </summary>
			public int ColumnOf(int index) {
				if(index < 0) {
					return -1;
				}
				if(columnCount <= 0) {
					return index;
				}
				return index % columnCount;
			}

			/// <summary>
			/// Returns the item's column, or 0 for a negative index.
			/// </summary>
			public int RowOf(int index) {
				if(index < 0) {
					return 0;
				}
				if(columnCount <= 0) {
					return 0;
				}
				return index / columnCount;
			}
		}
	}
}
