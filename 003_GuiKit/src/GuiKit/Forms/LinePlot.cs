/*
 * Paints a one-unit frame by filling the whole control with the shadow colour and then the inner
 * area with the background. It samples Function once per device pixel across the area, maps each
 * result into the Y range, and strokes the points as one path clipped to the inner area. The
 * ranges and Function can be changed freely, since the setters do not trigger a redraw.
 */
using System;
using SkiaSharp;

namespace GuiKit.Forms
{
	/// <summary>
	/// Plots y = Function(x) over the X range, scaled to the Y range, on a framed white area.
	/// </summary>
	public class LinePlot : PaintedControl
	{
		public double XRangeMin { get; set; }
		public double XRangeMax { get; set; } = 1;
		public double YRangeMin { get; set; }
		public double YRangeMax { get; set; } = 1;

		public Func<double, double> Function { get; set; }

		public override Size SizeToFit(Size size)
		{
			return new Size(100, 100);
		}

		protected override void OnDraw(DrawingContext ctx, Size size)
		{
			bool enabled = IsEffectivelyEnabled;
			var frame = SystemColor(COLOR_BTNSHADOW);
			ctx.FillRectangle(new Rectangle(Vector.Zero, size), frame);
			var area = new Rectangle(1, 1, size.Width - 2, size.Height - 2);
			ctx.FillRectangle(area, SystemColor(enabled ? COLOR_WINDOW : COLOR_BTNFACE));
			// Equal range ends would divide by zero in the mapping below.
			if (Function == null || area.IsEmpty || XRangeMax == XRangeMin || YRangeMax == YRangeMin)
				return;

			// Faint diagonal and centre lines as a reference.
			var guide = frame.WithAlpha(0.35f);
			ctx.FillRectangle(new Rectangle(area.Left, area.Top + area.Height / 2, area.Width, 0.5), guide);
			ctx.FillRectangle(new Rectangle(area.Left + area.Width / 2, area.Top, 0.5, area.Height), guide);

			double scale = ctx.PixelScale;
			// One sample per device pixel: a 100-unit-wide area at pixel scale 1.5 gives 150
			// steps, that is 151 samples.
			int steps = Math.Max(2, (int)(area.Width * scale));
			using (var path = new SKPath())
			using (var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, Color = SystemColor(enabled ? COLOR_HIGHLIGHT : COLOR_GRAYTEXT).ToSK() })
			{
				for (int i = 0; i <= steps; i++)
				{
					double fx = (double)i / steps;
					double y = Function(XRangeMin + fx * (XRangeMax - XRangeMin));
					// With Y range 0 to 2, y = 0.5 gives fy = 0.25, drawn a quarter of the way up
					// from the bottom.
					double fy = (y - YRangeMin) / (YRangeMax - YRangeMin);
					// Skipped samples leave no gap; the path joins the points on either side.
					if (double.IsNaN(fy) || double.IsInfinity(fy))
						continue;
					// Values outside the Y range are drawn on the top or bottom edge.
					fy = Math.Max(0, Math.Min(1, fy));
					float px = (float)(area.Left + fx * area.Width), py = (float)(area.Bottom - fy * area.Height);
					if (path.IsEmpty)
						path.MoveTo(px, py);
					else
						path.LineTo(px, py);
				}
				// Clipping keeps the 1.5-wide stroke off the frame; Save and Restore undo the clip
				// for later drawing.
				ctx.Save();
				ctx.ClipRect(area);
				ctx.Canvas.DrawPath(path, paint);
				ctx.Restore();
			}
		}
	}
}
