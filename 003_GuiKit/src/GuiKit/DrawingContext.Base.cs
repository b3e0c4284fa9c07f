/*
 * Defines an abstract drawing surface. Subclasses supply clipping, transforms, fills and bitmap
 * drawing, and the concrete helpers here reduce images, drawables, nine-slices and polygons to
 * those primitives. The image overloads resolve an Image to a Bitmap at the context's PixelScale
 * before delegating, so one Image can yield different bitmaps on different displays. Polygon
 * drawing goes straight to the SkiaSharp Canvas, which the base class does not provide.
 */
using System;
using System.Linq;
using SkiaSharp;

namespace GuiKit
{
	public abstract class DrawingContext : IDisposable
	{
		public event Action Disposed;

		/// <summary>
		/// Drawables can read this while they draw; DrawDrawable sets it only for the length of one
		/// call.
		/// </summary>
		private ControlState _drawableControlState;



		public abstract void ClipRect(Rectangle r);
		public abstract void Scale(double scale);
		public abstract void Translate(Vector offset);
		public abstract void Save();
		public abstract void Restore();

		public abstract double PixelScale { get; }

		public abstract void Clear(Color color);
		public abstract void FillRectangle(Rectangle rect, Color color);
		public abstract void FillPolygon(Polygon poly, Color color);

		public abstract void FillGradient(Rectangle rect, Color colorA, Color colorB, bool vertical = true);

		public abstract void DrawBitmap(Bitmap bmp, Rectangle rcSrc, Affine transform, float alpha = 1f);
		public abstract void DrawBitmap(Bitmap bmp, Rectangle rcDest, Rectangle rcSrc, float alpha = 1f);


		public abstract void DrawNineSlice(Bitmap bitmp, Rectangle rect, EdgeInsets fixedEdgesIn, float alpha = 1f);



		/// <summary>
		/// The default silently accepts null, empty or whitespace text and throws only when there
		/// is visible text. A context without text support still tolerates blank labels.
		/// </summary>
		public virtual void DrawText(string text, Vector point, Font font, Color color)
		{
			if (!string.IsNullOrWhiteSpace(text))
			{
				throw new NotImplementedException("This DrawingContext has no implementation of DrawText(at point)");
			}
		}

		public virtual void DrawText(string text, Rectangle rect, Font font, Color color, LineBreakMode mode, Gravity align)
		{
			if (!string.IsNullOrWhiteSpace(text))
			{
				throw new NotImplementedException("This DrawingContext has no implementation of DrawText(into rect)");
			}
		}

		/// <summary>
		/// The base getter throws, and DrawPolygon depends on Canvas, so only subclasses that
		/// override this can draw polygons.
		/// </summary>
		public virtual SKCanvas Canvas
		{
			get
			{
				throw new NotImplementedException("DrawingContext.Canvas is not supported on this platform");
			}
		}

		public ControlState DrawableControlState
		{
			get
			{
				return this._drawableControlState;
			}
			set
			{
				this._drawableControlState = value;
			}
		}

		public void DrawDrawableNoStateOverride(IDrawable drawable, Rectangle r)
		{
			// IColor is tested first, so a drawable that implements both interfaces is only filled
			// with its color. A drawable that implements neither draws nothing. The current
			// DrawableControlState is left untouched.
			if (drawable is IColor)
			{
				this.FillRectangle(r, ((IColor)drawable).GetColor());
				return;
			}

			if (drawable is IDeviceContextDrawable)
			{
				((IDeviceContextDrawable)drawable).Draw(this, r);
				return;
			}
		}

		public void DrawDrawable(IDrawable drawable, Rectangle r, ControlState state = ControlState.Normal)
		{
			if (drawable == null)
				return;

			var old = DrawableControlState;
			DrawableControlState = state;
			try
			{
				DrawDrawableNoStateOverride(drawable, r);
			}
			finally
			{
				// Restoring in finally means an exception inside a drawable does not leave its
				// state override on the context for later draws.
				DrawableControlState = old;
			}
		}


		public void DrawBitmap(Bitmap bmp, Vector ptDest, float alpha = 1f)
		{
			// The destination size equals the bitmap's PointSize, so the bitmap is drawn unscaled,
			// in points, at ptDest.
			DrawBitmap(bmp, 
				new Rectangle(ptDest, bmp.PointSize), 
				new Rectangle(Vector.Zero, bmp.PointSize), alpha);
		}

		public void DrawBitmap(Bitmap img, Rectangle rcDest, float alpha = 1f)
		{
			var rcSrc = new Rectangle(Vector.Zero, img.PointSize);

			this.DrawBitmap(img, rcDest, rcSrc, alpha);
		}

		public void DrawBitmap(Bitmap img, Affine transform, float alpha = 1f)
		{
			var rcSrc = new Rectangle(Vector.Zero, img.PointSize);

			this.DrawBitmap(img, rcSrc, transform, alpha);
		}

		public void DrawImage(Image img, Rectangle rcSrc, Affine transform, float alpha = 1f)
		{
			// The bitmap is the one the Image gives for this context's PixelScale, so the output
			// follows the display density.
			var bmp = img.GetBitmap(PixelScale);
			this.DrawBitmap(bmp, rcSrc, transform, alpha);
		}

		public void DrawImage(Image img, Affine transform, float alpha = 1f)
		{
			var bmp = img.GetBitmap(PixelScale);
			var rcSrc = new Rectangle(Vector.Zero, img.PointSize);
			this.DrawBitmap(bmp, rcSrc, transform, alpha);
		}

		public void DrawImage(Image img, Rectangle rcDest, Gravity gravity, float alpha = 1f)
		{
			var rcSrc = new Rectangle(Vector.Zero, img.PointSize);
			this.DrawImage(img, rcDest.ApplyGravity(rcSrc.Size, gravity), rcSrc, alpha);
		}

		public void DrawImage(Image img, Vector ptDest, float alpha = 1f)
		{
			var rcSrc = new Rectangle(Vector.Zero, img.PointSize);
			this.DrawImage(img, new Rectangle(ptDest, img.PointSize), rcSrc, alpha);
		}

		public void DrawImage(Image img, Rectangle rcDest, Rectangle rcSrc, float alpha = 1f)
		{
			var bmp = img.GetBitmap(this.PixelScale);
			this.DrawBitmap(bmp, rcDest, rcSrc, alpha);
		}


		public void DrawNineSlice(NineSliceImage image, Rectangle rect, float alpha = 1f)
		{
			// PixelScale is narrowed to float for GetBitmap, and the image's FixedEdges are passed
			// through as the fixed insets.
			float scale = (float)this.PixelScale;
			var bmp = image.Image.GetBitmap(scale);
			this.DrawNineSlice(bmp, rect, image.FixedEdges, alpha);
		}

		public void DrawPolygon(Polygon poly, Color fillColor, Color strokeColor, double strokeWidth)
		{
			// An empty polygon returns before any SKPath is built.
			if (poly.IsEmpty)
				return;

			using (var path = new SKPath())
			{
				// close: true joins the last point back to the first, so both the fill and the
				// stroke follow a closed outline.
				path.AddPoly(poly.Points.Select(v => v.ToSK()).ToArray(), close: true);

				// A fully transparent color, or a stroke width of zero or less, skips that pass. A
				// transparent fill with a visible stroke draws only the outline.
				var shouldFill = fillColor.A > 0;
				var shouldStroke = strokeColor.A > 0 && strokeWidth > 0;

				if (shouldFill)
				{
					// Fill antialiasing is off when a stroke will follow, because the antialiased
					// stroke drawn afterwards lies over the fill's edge.
					Canvas.DrawPath(path, new SKPaint()
					{
						IsStroke = false,
						Color = fillColor.ToSK(),
						IsAntialias = !shouldStroke
					});
				}

				if (shouldStroke)
				{
					Canvas.DrawPath(path, new SKPaint()
					{
						IsStroke = true,
						StrokeWidth = (float)strokeWidth,
						Color = strokeColor.ToSK(),
						IsAntialias = true,
					});
				}
			}
		}

		/// <summary>
		/// Raises Disposed. A subclass that overrides this must call base.Dispose for subscribers
		/// to be told.
		/// </summary>
		public virtual void Dispose()
		{
			if (Disposed != null)
				Disposed();
		}
	}
}
