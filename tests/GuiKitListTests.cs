/*
 * Covers a virtual list view on a live window (row geometry, realizing only visible rows, inserts,
 * range selection and Ctrl+Down moves) and three layout engines measured and laid out without any
 * window. Rows and MovableRows supply ListViewRow views, reusing any view the list hands back, and
 * tag each view with its item. Grid is a fixed IGridLayout description that is passed to
 * GridLayoutEngine. Window tests run through Ui.Run and pump messages before checking results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;
using Xunit;

namespace Tests;

// B9 virtual list views, B10 layout engines.
public class GuiKitListTests
{
	/// <summary>
	/// Reuses a row view the list offers before creating a new one; Tag records the item so tests
	/// can see which item a realized view shows.
	/// </summary>
	sealed class Rows : ManagedListViewProvider<string>
	{
		public override View GetItemView(string item)
		{
			var row = List.GetReusableView<ListViewRow>() ?? new ListViewRow();
			row.Tag = item;
			return row;
		}
	}

	[Fact]
	public void ListViewLaysOutRowsAndRealizesOnlyVisibleOnes() => Ui.Run(() =>
	{
		// 50 rows of 20 give content 1000 high; a window 100 high fits five rows, and the 5–7
		// range below allows for a few rows realized past that.
		var rows = new Rows { RowHeight = 20 };
		rows.LoadItems = Enumerable.Range(0, 50).Select(i => "item " + i);
		var list = new ListView { Width = -1, Height = -1, Provider = rows, ListLayout = new VerticalListLayout(), MultiSelect = true };
		var window = new Window { ClientSize = new Size(200, 100), Content = list };
		try
		{
			window.Show();
			Ui.PumpFor(0.1);
			// Row 3 starts at 3 × 20 = 60.
			var rect = list.ListLayout.GetItemRect(3);
			Assert.Equal((60.0, 20.0), (rect.Top, rect.Height));
			Assert.Equal(1000, list.ListLayout.ContentSize.Height);
			var active = list.GetActiveViews().Select(v => v.Index).ToList();
			Assert.InRange(active.Count, 5, 7);
			Assert.Equal("item 0", list.GetActiveViews().First(v => v.Index == 0).View.Tag);

			list.EnsureItemVisible(40);
			Ui.PumpFor(0.1);
			Assert.Contains(40, list.GetActiveViews().Select(v => v.Index));
			// After scrolling to item 40, item 0 has been unrealized.
			Assert.DoesNotContain(0, list.GetActiveViews().Select(v => v.Index));

			// Inserting into the provider's items shifts the rows after it.
			rows.Items.Insert(0, "new");
			// 51 rows × 20 = 1020; the layout picks up the insert into Items without LoadItems
			// being assigned again.
			Assert.Equal(1020, list.ListLayout.ContentSize.Height);
			Assert.Equal(51, list.ListLayout.CurrentItemCount);

			list.MoveCurrentItem(5, SelectMode.Select);
			// Select sets item 5 as the anchor, and Extend then selects the inclusive range up to
			// 8 and makes 8 current.
			list.MoveCurrentItem(8, SelectMode.Extend);
			Assert.Equal(new[] { 5, 6, 7, 8 }, list.SelectedItems.OrderBy(i => i));
			Assert.Equal(8, list.CurrentItem);
		}
		finally
		{
			window.Dispose();
		}
	});

	/// <summary>
	/// A horizontal grid whose column sizes come from Columns, with 10 between columns and 5
	/// between rows, filling both axes.
	/// </summary>
	sealed class Grid : IGridLayout
	{
		public List<ILayoutElement> Items = new List<ILayoutElement>();
		public IEnumerable<ILayoutElement> SubViews => Items;
		public IEnumerable<GridMetrics> Columns { get; set; }
		public IEnumerable<GridMetrics> Rows => null;
		public GridLayoutDirection LayoutDirection => GridLayoutDirection.Horizontal;
		public EdgeInsets Padding => new EdgeInsets(0);
		public Gravity Gravity => Gravity.TopLeft;
		public double ColumnSpacing => 10;
		public double RowSpacing => 5;
		public double Width => -1;
		public double Height => -1;
	}

	[Fact]
	public void LayoutEnginesComputeChildFrames()
	{
		var a = new View { Width = 50, Height = 20 };
		var b = new View { Width = -1, Height = -1, Weight = 3 };
		var c = new View { Width = -1, Height = 10, Weight = 1, GravityOverride = Gravity.Bottom };
		var row = new GuiKit.Composited.LinearLayout(Orientation.Horizontal) { Padding = new EdgeInsets(5), Spacing = 10, InitSubViews = new[] { a, b, c } };
		// Inner area is 300 − 10 = 290 wide and 90 high; after a's 50 and two 10-pixel gaps, 220
		// remains, which weights 3:1 split into 165 for b and 55 for c. So b starts at 5 + 50 + 10
		// = 65, c at 65 + 165 + 10 = 240, and c's bottom gravity puts it at 5 + 90 − 10 = 85.
		row.Measure(300, 100);
		row.Layout(new Rectangle(0, 0, 300, 100));
		Assert.Equal(new Rectangle(5, 5, 50, 20), a.Frame);
		Assert.Equal(new Rectangle(65, 5, 165, 90), b.Frame);
		Assert.Equal(new Rectangle(240, 85, 55, 10), c.Frame);

		var centered = new View { Width = 40, Height = 20 };
		var corner = new View { Width = 10, Height = 10, GravityOverride = Gravity.Bottom | Gravity.Right };
		var frame = new GuiKit.Composited.FrameLayout { Padding = new EdgeInsets(10), Gravity = Gravity.Center, InitSubViews = new[] { centered, corner } };
		// Padding 10 leaves an 80×80 area at (10,10); centring 40×20 gives (10 + 20, 10 + 30) =
		// (30,40), and bottom-right for 10×10 gives (80,80).
		frame.Measure(100, 100);
		frame.Layout(new Rectangle(0, 0, 100, 100));
		Assert.Equal(new Rectangle(30, 40, 40, 20), centered.Frame);
		Assert.Equal(new Rectangle(80, 80, 10, 10), corner.Frame);

		var g1 = new View { Width = -1, Height = 20 };
		var g2 = new View { Width = -1, Height = 30 };
		var g3 = new View { Width = -1, Height = 10, ColumnSpan = 2 };
		var grid = new Grid { Columns = GridMetrics.FromSizes(60, -1), Items = { g1, g2, g3 } };
		// Column 1 gets 200 − 60 − 10 = 130 at x = 70; row 0 is max(20, 30) = 30 high, so the
		// spanning row starts at 30 + 5 = 35, and the total height is 35 + 10 = 45.
		Assert.Equal(new Size(200, 45), GridLayoutEngine.Measure(grid, 200, double.MaxValue));
		GridLayoutEngine.Layout(grid, new Rectangle(0, 0, 200, 200));
		Assert.Equal(new Rectangle(0, 0, 60, 20), g1.Frame);
		Assert.Equal(new Rectangle(70, 0, 130, 30), g2.Frame);
		Assert.Equal(new Rectangle(0, 35, 200, 10), g3.Frame);
		// A horizontal grid needs its column count.
		Assert.Throws<InvalidOperationException>(() => GridLayoutEngine.Measure(new Grid(), 100, 100));
	}

	/// <summary>
	/// Allows every move and records each request instead of moving items.
	/// </summary>
	sealed class MovableRows : ManagedListViewProvider<string>, IListProviderWithMoveSupport
	{
		public List<(int[] items, int target)> Moves = new List<(int[] items, int target)>();
		public override View GetItemView(string item)
		{
			var row = List.GetReusableView<ListViewRow>() ?? new ListViewRow();
			row.Tag = item;
			return row;
		}
		public bool CanMove(IEnumerable<int> items) => true;
		public bool CanMove(IEnumerable<int> items, ref int target) => true;
		public void Move(IEnumerable<int> items, int target) => Moves.Add((items.ToArray(), target));
	}

	/// <summary>
	/// Win32 call that replaces the calling thread's keyboard state table; it makes Ctrl read as
	/// held on the UI thread for a synthetic key event.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern bool SetKeyboardState(byte[] state);

	// Ctrl+Down on the second-to-last row moves it to the end insert point.
	[Fact]
	public void CtrlDownMovesTheSecondToLastRowToTheEnd() => Ui.Run(() =>
	{
		var rows = new MovableRows { RowHeight = 20 };
		rows.LoadItems = Enumerable.Range(0, 5).Select(i => "item " + i);
		var list = new ListView { Width = -1, Height = -1, Provider = rows, ListLayout = new VerticalListLayout(), MultiSelect = true };
		var window = new Window { ClientSize = new Size(200, 200), Content = list };
		var keys = new byte[256];
		try
		{
			window.Show();
			Ui.PumpFor(0.1);
			list.MoveCurrentItem(3, SelectMode.Select);
			// The high bit 0x80 marks a key as down in that table.
			keys[KeyCodes.control] = 0x80;
			SetKeyboardState(keys);
			// The key event goes straight to the handler with a null sender, bypassing window
			// messages.
			list.HandleKeyEvent(null, new Key { EventKind = KeyEventKind.KeyDown, KeyCode = KeyCodes.downArrow });
			Assert.Single(rows.Moves);
			Assert.Equal(new[] { 3 }, rows.Moves[0].items);
			// Rows are indices 0–4, so target 5 is the insert point after the last row.
			Assert.Equal(5, rows.Moves[0].target);
		}
		finally
		{
			// The UI thread is shared by every test, so Ctrl is released again before the next
			// test.
			keys[KeyCodes.control] = 0;
			SetKeyboardState(keys);
			window.Dispose();
		}
	});

	// A frame of unknown height keeps the explicit width of a child that fills its height.
	[Fact]
	public void FrameOfUnknownHeightKeepsAFillHeightChildsWidth()
	{
		var tall = new View { Width = 50, Height = 20 };
		var bar = new View { Width = 10, Height = -1 };
		var frame = new GuiKit.Composited.FrameLayout { InitSubViews = new[] { tall, bar } };
		// With unbounded height, the fill-height bar takes its sibling's 20 as its height and
		// keeps its own width of 10.
		frame.Measure(100, double.MaxValue);
		Assert.Equal(new Size(10, 20), (Size)bar.LayoutSize);
	}
}
