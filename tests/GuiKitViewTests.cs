/*
 * Covers the composited host (layout, painting, and pointer input delivered as real window
 * messages), label text, splitter panes with button clicks and scroll clamping, popup placement
 * and modal tracking, and the Skia drawing context. Paint and Draw render into offscreen Skia
 * surfaces and read pixels back. Point packs client coordinates into a mouse-message lParam.
 * Window tests run on the UI thread through Ui.Run and pump briefly so layout settles first.
 */
using System;
using System.Collections.Generic;
using GuiKit;
using GuiKit.Composited;
using GuiKit.WinInterop;
using SkiaSharp;
using Xunit;

namespace Tests;

// B7 composited host, B8 composited widgets and popups, B11 drawing and text.
public class GuiKitViewTests
{
	/// <summary>
	/// Win32 mouse message IDs sent straight to the host's window handle.
	/// </summary>
	const uint WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;

	/// <summary>
	/// Records each pointer event together with the point the view received, in its own
	/// coordinates.
	/// </summary>
	sealed class ProbeView : View
	{
		public readonly List<(PointerEvent, Vector)> Events = new List<(PointerEvent, Vector)>();
		protected override void OnPointerEvent(PointerEvent e, int pointerId, Vector pt) => Events.Add((e, pt));
	}

	/// <summary>
	/// Packs x into the low word and y into the high word; (150,40) gives 0x00280096.
	/// </summary>
	static IntPtr Point(int x, int y) => (IntPtr)((y << 16) | x);

	/// <summary>
	/// Renders the whole host into a fresh width×height surface and samples a single pixel.
	/// </summary>
	static SKColor Paint(CompositedHost host, int width, int height, int x, int y)
	{
		using var surface = SKSurface.Create(new SKImageInfo(width, height));
		host.OnPaint(new SkiaDrawingContext(surface));
		using var image = surface.Snapshot();
		using var bitmap = SKBitmap.FromImage(image);
		return bitmap.GetPixel(x, y);
	}

	[Fact]
	public void HostLaysOutPaintsAndRoutesPointerInputToViews() => Ui.Run(() =>
	{
		var left = new ProbeView { Background = Color.Red, Width = 50, Height = -1 };
		var right = new ProbeView { Background = Color.Blue, Width = -1, Height = -1 };
		var window = new Window { ClientSize = new Size(200, 100), Content = new GuiKit.Composited.LinearLayout(Orientation.Horizontal) { Width = -1, Height = -1, InitSubViews = new View[] { left, right } } };
		try
		{
			window.Show();
			var host = (CompositedHost)window.Client;
			Ui.PumpFor(0.1);
			// left keeps its 50, and right fills the remaining 150.
			Assert.Equal(new Rectangle(50, 0, 150, 100), right.Frame);
			Assert.Equal(SKColors.Red, Paint(host, 200, 100, 25, 50));
			Assert.Equal(SKColors.Blue, Paint(host, 200, 100, 150, 50));

			// wParam 1 marks the left button as down. Client point (150,40) hits right, which
			// starts at x = 50, so the view sees (100,40).
			Win32.SendMessage(host.Handle, WM_LBUTTONDOWN, (IntPtr)1, Point(150, 40));
			Win32.SendMessage(host.Handle, WM_LBUTTONUP, IntPtr.Zero, Point(150, 40));
			Assert.Empty(left.Events);
			Assert.Contains((PointerEvent.PrimaryDown, new Vector(100, 40)), right.Events);
		}
		finally
		{
			window.Dispose();
		}
	});

	/// <summary>
	/// Needs a font for the default family in the Wine prefix (tests/run.sh adds one).
	/// </summary>
	[Fact]
	public void LabelDrawsItsTextInTheDefaultFont() => Ui.Run(() =>
	{
		// Ink is counted as pixels whose red is below 128; against the white background only drawn
		// glyphs qualify, and more than 20 are required.
		var label = new Label("Hello") { Background = Color.White };
		var window = new Window { ClientSize = new Size(120, 40), Content = label };
		try
		{
			window.Show();
			Ui.PumpFor(0.1);
			Assert.Same(View.DefaultFont, label.Font);
			Assert.True(label.Frame.Width > 10);
			using var surface = SKSurface.Create(new SKImageInfo(120, 40));
			((CompositedHost)window.Client).OnPaint(new SkiaDrawingContext(surface));
			using var image = surface.Snapshot();
			using var bitmap = SKBitmap.FromImage(image);
			int ink = 0;
			for (int x = 0; x < 120; x++)
				for (int y = 0; y < 40; y++)
					if (bitmap.GetPixel(x, y).Red < 128)
						ink++;
			Assert.True(ink > 20);
		}
		finally
		{
			window.Dispose();
		}
	});

	// The last pane fills what the others leave, whatever its own width.
	[Fact]
	public void SplitterPlacesPanesAndButtonClicksThroughHost() => Ui.Run(() =>
	{
		int clicks = 0;
		var button = new GuiKit.Composited.Button("b") { Width = 60, Click = () => clicks++ };
		var content = new View { ContentSize = new Size(139, 1000) };
		var scroll = new ScrollView { ContentView = content };
		var window = new Window { ClientSize = new Size(200, 100), Content = new Splitter(Orientation.Horizontal) { InitSubViews = new View[] { button, scroll } } };
		try
		{
			window.Show();
			var host = (CompositedHost)window.Client;
			Ui.PumpFor(0.1);
			Assert.Equal(new Rectangle(0, 0, 60, 100), button.Frame);
			// The scroll pane starts at 61, leaving a one-pixel gap after the 60-wide button, and
			// takes the remaining 139.
			Assert.Equal(new Rectangle(61, 0, 139, 100), scroll.Frame);

			// Press and release both inside the button make one click.
			Win32.SendMessage(host.Handle, WM_LBUTTONDOWN, (IntPtr)1, Point(30, 50));
			Win32.SendMessage(host.Handle, WM_LBUTTONUP, IntPtr.Zero, Point(30, 50));
			Assert.Equal(1, clicks);
			// A press that leaves the button before release is no click.
			Win32.SendMessage(host.Handle, WM_LBUTTONDOWN, (IntPtr)1, Point(30, 50));
			// The press moves over the scroll pane and is released there, so the count stays at 1.
			Win32.SendMessage(host.Handle, WM_MOUSEMOVE, (IntPtr)1, Point(150, 50));
			Win32.SendMessage(host.Handle, WM_LBUTTONUP, IntPtr.Zero, Point(150, 50));
			Assert.Equal(1, clicks);

			// Scrolling past the end is clamped to the content.
			scroll.ScrollTo(0, 5000);
			// The offset stops at frame height minus content height, which is negative whenever
			// the content is taller than its frame, rather than reaching 5000.
			Assert.Equal(content.Frame.Height - 1000, content.ContentOffset.Y, 3);
		}
		finally
		{
			window.Dispose();
		}
	});

	[Fact]
	public void PopupIsPlacedAgainstItsAnchorAndTrackedUntilEnded() => Ui.Run(() =>
	{
		var background = new PopupBackgroundView();
		// Work area of the monitor that contains native point (10,10).
		var screen = SystemMetrics.MonitorForNativePoint(new Vector(10, 10)).NativeWorkBounds;
		// The anchor spans 100 to 120 below the top, so a popup below it centres lower than the
		// anchor's middle at 110.
		var below = background.PlaceNative(new Size(100, 50), null, new Rectangle(screen.Left + 100, screen.Top + 100, 40, 20), Gravity.Bottom, true);
		Assert.True(below.Center.Y > screen.Top + 110);
		// No room below the anchor: the popup flips above it.
		var above = background.PlaceNative(new Size(100, 50), null, new Rectangle(screen.Left + 100, screen.Bottom - 30, 40, 20), Gravity.Bottom, true);
		// The anchor ends 10 above the bottom, so a 50-high popup cannot fit beneath it, and its
		// centre lands above the anchor's middle.
		Assert.True(above.Center.Y < screen.Bottom - 20);

		var popup = new Popup { ContentView = new View { Width = 80, Height = 40, Background = Color.Red }, AnchorRectNative = new Rectangle(screen.Left + 100, screen.Top + 100, 40, 20), AnchorEdge = Gravity.Bottom };
		bool shown = false;
		// The posted callback runs inside Track's loop; it sees the popup shown and ends tracking
		// with 7, which Track returns, and the popup is hidden afterwards.
		PostedCallback.Invoke(() => { shown = popup.Visible; popup.EndTrack(7); });
		Assert.Equal(7, popup.Track());
		Assert.True(shown);
		Assert.False(popup.Visible);
		popup.Dispose();
	});

	/// <summary>
	/// Draws onto a white bitmap that the caller owns and disposes.
	/// </summary>
	static SKBitmap Draw(int width, int height, Action<DrawingContext> draw)
	{
		var bitmap = new SKBitmap(width, height);
		using (var canvas = new SKCanvas(bitmap))
		using (var ctx = new SkiaDrawingContext(canvas))
		{
			ctx.Clear(Color.White);
			draw(ctx);
		}
		return bitmap;
	}

	[Fact]
	public void DrawingContextDrawsStatesNineSlicesAndWrappedText()
	{
		// With no state the drawable uses red; Pressed selects blue.
		var states = new SelectDrawable(Color.Red, pressed: Color.Blue);
		using (var b = Draw(20, 10, ctx => { ctx.DrawDrawable(states, new Rectangle(0, 0, 10, 10)); ctx.DrawDrawable(states, new Rectangle(10, 0, 10, 10), ControlState.Pressed); }))
			Assert.Equal((SKColors.Red, SKColors.Blue), (b.GetPixel(5, 5), b.GetPixel(15, 5)));

		// A 9x9 source: red 3px corners, green edges, blue centre; corners keep their size.
		var source = new SKBitmap(9, 9);
		// x / 3 and y / 3 give bands 0–2; corners are where neither band is the middle, the centre
		// is where both are, and the rest are edges.
		for (int x = 0; x < 9; x++)
			for (int y = 0; y < 9; y++)
				source.SetPixel(x, y, (x / 3 != 1 && y / 3 != 1) ? SKColors.Red : (x / 3 == 1 && y / 3 == 1) ? SKColors.Blue : SKColors.Lime);
		// With 3-pixel insets the corners stay 3×3, so (1,1) and (58,38) stay red, the top edge at
		// x = 30 is stretched green, and the centre is blue.
		using (var b = Draw(60, 40, ctx => ctx.DrawNineSlice(new Bitmap(source), new Rectangle(0, 0, 60, 40), new EdgeInsets(3))))
		{
			Assert.Equal(SKColors.Red, b.GetPixel(1, 1));
			Assert.Equal(SKColors.Red, b.GetPixel(58, 38));
			Assert.Equal(SKColors.Lime, b.GetPixel(30, 1));
			Assert.Equal(SKColors.Blue, b.GetPixel(30, 20));
		}

		var font = new Font("DejaVu Sans", 12);
		var oneLine = font.MeasureString("word word word word", 1);
		var wrapped = font.MeasureString("word word word word", 1, new Size(50, 1000));
		Assert.True(oneLine.Width > 50);
		// Wrapped to 50 wide, the text takes at least two lines; the −1 allows for rounding.
		Assert.True(wrapped.Width <= 50 && wrapped.Height >= 2 * oneLine.Height - 1);
		using (var b = Draw(50, 200, ctx => ctx.DrawText("word word word word", new Rectangle(0, 0, 50, 200), font, Color.Black, LineBreakMode.Word, Gravity.TopLeft)))
		{
			int inkRows = 0;
			// Scans rows below the first line's height; a dark pixel in more than 3 of them shows
			// text drawn past the first line.
			for (int y = (int)oneLine.Height; y < (int)wrapped.Height; y++)
				for (int x = 0; x < 50; x++)
					if (b.GetPixel(x, y).Red < 128) { inkRows++; break; }
			Assert.True(inkRows > 3);
		}
	}
}
