/*
 * Implements the toolkit's drawing calls on a SkiaSharp canvas, turning toolkit rectangles,
 * colours and points into Skia ones with ToSK. It does no point-to-pixel scaling of its own and
 * relies on the matrix the canvas already carries. Bitmap draws all go through DrawPixels: source
 * rectangles come in bitmap points and are multiplied by the bitmap's scale, then sampled
 * linearly. Text is drawn from a top-left position that is converted to a baseline with the font
 * ascent. Calls that change the matrix or clip bracket the change with Save/Restore, so the
 * caller's canvas state is restored even if drawing throws.
 */
using System;
using SkiaSharp;

namespace GuiKit
{
	/// <summary>
	/// A DrawingContext that draws on an SKCanvas. Coordinates are in points; the canvas matrix
	/// carries the scale to device pixels.
	/// </summary>
	public class SkiaDrawingContext : DrawingContext
	{
		static readonly SKSamplingOptions Sampling = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None);

		readonly SKCanvas canvas;
		/// <summary>
		/// Only the SKCanvas constructor can set this; the surface constructor leaves it false, so
		/// Dispose never disposes a surface's canvas.
		/// </summary>
		readonly bool ownsCanvas;

		/// <summary>
		/// Draws on the surface's canvas; the surface stays the caller's.
		/// </summary>
		public SkiaDrawingContext(SKSurface surface)
		{
			if (surface == null)
				throw new ArgumentNullException(nameof(surface));
			canvas = surface.Canvas;
		}

		public SkiaDrawingContext(SKCanvas canvas, bool ownsCanvas = false)
		{
			this.canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
			this.ownsCanvas = ownsCanvas;
		}

		public override SKCanvas Canvas => canvas;

		/// <summary>
		/// Device pixels per point, read from the canvas's current matrix.
		/// </summary>
		public override double PixelScale
		{
			get
			{
				var m = canvas.TotalMatrix;
				// Uses the length of the matrix's first column, so a rotation does not change the
				// result; a plain 2x scale gives sqrt(4 + 0) = 2. A zero-length column falls back
				// to 1.
				double s = Math.Sqrt(m.ScaleX * m.ScaleX + m.SkewY * m.SkewY);
				return s > 0 ? s : 1;
			}
		}

		public override void ClipRect(Rectangle r)
		{
			// The last argument turns antialiasing off, so the clip edges stay hard.
			canvas.ClipRect(r.ToSK(), SKClipOperation.Intersect, false);
		}

		public override void Scale(double scale)
		{
			canvas.Scale((float)scale);
		}

		public override void Translate(Vector offset)
		{
			canvas.Translate((float)offset.X, (float)offset.Y);
		}

		public override void Save()
		{
			canvas.Save();
		}

		public override void Restore()
		{
			canvas.Restore();
		}

		public override void Clear(Color color)
		{
			canvas.Clear(color.ToSK());
		}

		public override void FillRectangle(Rectangle rect, Color color)
		{
			// A fully transparent colour returns early and creates no paint.
			if (color.A == 0)
				return;
			using (var paint = new SKPaint { Color = color.ToSK(), Style = SKPaintStyle.Fill })
				canvas.DrawRect(rect.ToSK(), paint);
		}

		public override void FillPolygon(Polygon poly, Color color)
		{
			if (poly == null || poly.IsEmpty || color.A == 0)
				return;
			using (var path = new SKPath())
			using (var paint = new SKPaint { Color = color.ToSK(), Style = SKPaintStyle.Fill, IsAntialias = true })
			{
				var pts = new SKPoint[poly.Points.Length];
				for (int i = 0; i < pts.Length; i++)
					pts[i] = poly.Points[i].ToSK();
				// The true argument closes the path, joining the last point back to the first.
				path.AddPoly(pts, true);
				canvas.DrawPath(path, paint);
			}
		}

		public override void FillGradient(Rectangle rect, Color colorA, Color colorB, bool vertical = true)
		{
			var start = new SKPoint((float)rect.Left, (float)rect.Top);
			var end = vertical ? new SKPoint((float)rect.Left, (float)rect.Bottom) : new SKPoint((float)rect.Right, (float)rect.Top);
			// The gradient runs from the top edge to the bottom edge when vertical, and from the
			// left edge to the right edge otherwise. The null positions spread the two colours
			// evenly.
			using (var shader = SKShader.CreateLinearGradient(start, end, new[] { colorA.ToSK(), colorB.ToSK() }, null, SKShaderTileMode.Clamp))
			using (var paint = new SKPaint { Shader = shader, Style = SKPaintStyle.Fill })
				canvas.DrawRect(rect.ToSK(), paint);
		}

		static SKPaint AlphaPaint(float alpha)
		{
			// When an image is drawn, the paint's alpha scales the image's opacity. The alpha is
			// clamped to 0..1 first, so 0.5 gives round(127.5) = 128.
			return new SKPaint
			{
				Color = SKColors.White.WithAlpha((byte)Math.Round(Math.Clamp(alpha, 0f, 1f) * 255)),
				IsAntialias = true,
			};
		}

		// rcSrc is in the bitmap's points; the pixels are rcSrc times the bitmap scale.
		static SKRect SourcePixels(Bitmap bmp, Rectangle rcSrc)
		{
			return rcSrc.Scale(bmp.Scale).ToSK();
		}

		void DrawPixels(Bitmap bmp, SKRect src, SKRect dst, SKPaint paint)
		{
			// A source or destination rectangle with no area draws nothing, for example a
			// nine-slice cell whose edge inset is zero.
			if (src.Width <= 0 || src.Height <= 0 || dst.Width <= 0 || dst.Height <= 0)
				return;
			// A new image is made on every draw and disposed straight after it.
			using (var pixmap = bmp.SKBitmap.PeekPixels())
			using (var image = SKImage.FromPixels(pixmap))
				canvas.DrawImage(image, src, dst, Sampling, paint);
		}

		public override void DrawBitmap(Bitmap bmp, Rectangle rcSrc, Affine transform, float alpha = 1f)
		{
			if (bmp == null || alpha <= 0)
				return;
			// Affine maps onto Skia's argument order (scaleX, skewX, transX, skewY, scaleY,
			// transY), so M21 and M31 are the x-coefficient of y and the x offset.
			var m = new SKMatrix((float)transform.M11, (float)transform.M21, (float)transform.M31,
				(float)transform.M12, (float)transform.M22, (float)transform.M32, 0, 0, 1);
			canvas.Save();
			try
			{
				canvas.Concat(in m);
				using (var paint = AlphaPaint(alpha))
					DrawPixels(bmp, SourcePixels(bmp, rcSrc), new SKRect(0, 0, (float)rcSrc.Width, (float)rcSrc.Height), paint);
			}
			finally
			{
				canvas.Restore();
			}
		}

		public override void DrawBitmap(Bitmap bmp, Rectangle rcDest, Rectangle rcSrc, float alpha = 1f)
		{
			if (bmp == null || alpha <= 0)
				return;
			using (var paint = AlphaPaint(alpha))
				DrawPixels(bmp, SourcePixels(bmp, rcSrc), rcDest.ToSK(), paint);
		}

		/// <summary>
		/// The corners keep their size (in points), the edges stretch along one axis and the
		/// middle along both. When the target is smaller than the fixed edges, they shrink in
		/// proportion.
		/// </summary>
		public override void DrawNineSlice(Bitmap bitmp, Rectangle rect, EdgeInsets fixedEdgesIn, float alpha = 1f)
		{
			if (bitmp == null || alpha <= 0 || rect.Width <= 0 || rect.Height <= 0)
				return;
			var src = bitmp.PointSize;
			var e = fixedEdgesIn;
			double dl = e.Left, dr = e.Right, dt = e.Top, db = e.Bottom;
			// Fixed edges that are wider than the target shrink in proportion: edges of 10 and 10
			// in a width of 15 give f = 0.75, so each edge becomes 7.5. The second test keeps the
			// divisor positive.
			if (dl + dr > rect.Width && dl + dr > 0)
			{
				double f = rect.Width / (dl + dr);
				dl *= f;
				dr *= f;
			}
			if (dt + db > rect.Height && dt + db > 0)
			{
				double f = rect.Height / (dt + db);
				dt *= f;
				db *= f;
			}

			// The source cuts use the unshrunk edges, so squeezed corners are scaled down from
			// their full source size rather than cropped.
			double[] sx = { 0, e.Left, src.Width - e.Right, src.Width };
			double[] sy = { 0, e.Top, src.Height - e.Bottom, src.Height };
			double[] dx = { rect.Left, rect.Left + dl, rect.Right - dr, rect.Right };
			double[] dy = { rect.Top, rect.Top + dt, rect.Bottom - db, rect.Bottom };

			using (var paint = AlphaPaint(alpha))
			{
				for (int row = 0; row < 3; row++)
				{
					for (int col = 0; col < 3; col++)
					{
						var s = Rectangle.FromLTRB(sx[col], sy[row], sx[col + 1], sy[row + 1]);
						var d = Rectangle.FromLTRB(dx[col], dy[row], dx[col + 1], dy[row + 1]);
						DrawPixels(bitmp, SourcePixels(bitmp, s), d.ToSK(), paint);
					}
				}
			}
		}

		SKPaint TextPaint(Font font, Color color)
		{
			var paint = new SKPaint();
			font.ToSKPaint(1, paint);
			paint.Color = color.ToSK();
			return paint;
		}

		/// <summary>
		/// Draws one line with its top-left corner at <paramref name="point"/>.
		/// </summary>
		public override void DrawText(string text, Vector point, Font font, Color color)
		{
			if (string.IsNullOrEmpty(text))
				return;
			using (var paint = TextPaint(font, color))
			using (var skFont = paint.ToFont())
			{
				// Skia's ascent is negative, so subtracting it moves the baseline down: a top of
				// 10 with an ascent of -12 gives a baseline of 22.
				float baseline = (float)point.Y - skFont.Metrics.Ascent;
				canvas.DrawText(text, (float)point.X, baseline, SKTextAlign.Left, skFont, paint);
			}
		}

		/// <summary>
		/// Breaks the text into lines that fit the rectangle and places the block by gravity.
		/// </summary>
		public override void DrawText(string text, Rectangle rect, Font font, Color color, LineBreakMode mode, Gravity align)
		{
			if (string.IsNullOrEmpty(text))
				return;
			using (var paint = TextPaint(font, color))
			using (var skFont = paint.ToFont())
			{
				var layout = new TextLayoutLines(paint, text, rect.Size, mode);
				double blockHeight = layout.LineHeight * layout.Lines.Count;
				double y;
				var v = align & Gravity.VerticalMask;
				// Top is checked before Bottom and Center, and a missing vertical flag also means
				// top. For example, centring three 20-point lines in a 100-point rectangle whose
				// top is 0 gives y = 20.
				if ((v & Gravity.Top) != 0)
					y = rect.Top;
				else if ((v & Gravity.Bottom) != 0)
					y = rect.Bottom - blockHeight;
				else if ((v & Gravity.CenterVertical) != 0)
					y = rect.Top + (rect.Height - blockHeight) / 2;
				else
					y = rect.Top;

				canvas.Save();
				try
				{
					// The clip cuts off lines that overflow the rectangle; Save/Restore keeps the
					// clip from outliving this call.
					canvas.ClipRect(rect.ToSK());
					var h = align & Gravity.HorizontalMask;
					for (int i = 0; i < layout.Lines.Count; i++)
					{
						double width = layout.LineWidths[i];
						double x;
						// Left takes priority, so Right or Center only apply when Left is not also
						// set.
						if ((h & Gravity.Right) != 0 && (h & Gravity.Left) == 0)
							x = rect.Right - width;
						else if ((h & Gravity.CenterHorizontal) != 0 && (h & Gravity.Left) == 0)
							x = rect.Left + (rect.Width - width) / 2;
						else
							x = rect.Left;
						// Each line starts one LineHeight below the previous one, and its baseline
						// is found from the top just as in the single-line DrawText.
						float baseline = (float)(y + i * layout.LineHeight) - skFont.Metrics.Ascent;
						canvas.DrawText(layout.Lines[i], (float)x, baseline, SKTextAlign.Left, skFont, paint);
					}
				}
				finally
				{
					canvas.Restore();
				}
			}
		}

		public override void Dispose()
		{
			if (ownsCanvas)
				canvas.Dispose();
			base.Dispose();
		}
	}
}
