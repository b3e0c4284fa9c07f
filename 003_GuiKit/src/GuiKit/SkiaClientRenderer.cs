using System;
using GuiKit.Internal;
using SkiaSharp;

namespace GuiKit
{
	/// <summary>
	/// Paints a client with SkiaSharp: the site draws into a BGRA bitmap the size of the client
	/// area, which is then copied to the window with SetDIBitsToDevice. Only the update region is
	/// cleared and copied; IsRectDirty tells the site which parts need drawing.
	/// </summary>
	public class SkiaClientRenderer : ClientRenderer
	{
		readonly ISkiaClientRendererSite site;
		SKBitmap bitmap;
		bool painting;
		Rectangle dirty;

		public SkiaClientRenderer(ISkiaClientRendererSite site)
		{
			this.site = site;
		}

		/// <summary>
		/// Colour behind the content; the window face colour unless set.
		/// </summary>
		public Color? BackgroundColor { get; set; }

		public override bool IsRectDirty(Rectangle rect)
		{
			return !painting || rect.IntersectsWith(dirty);
		}

		protected internal override void Paint(IntPtr hWnd)
		{
			WindowNative.PAINTSTRUCT ps;
			var hdc = WindowNative.BeginPaint(hWnd, out ps);
			try
			{
				var client = Client;
				int width = 0, height = 0;
				if (client != null)
				{
					var px = client.PixelSize;
					width = px.Width;
					height = px.Height;
				}
				if (hdc == IntPtr.Zero || width <= 0 || height <= 0)
					return;
				EnsureBitmap(width, height);

				double scale = client.WindowScale;
				var update = new SKRectI(Math.Max(0, ps.left), Math.Max(0, ps.top), Math.Min(width, ps.right), Math.Min(height, ps.bottom));
				if (update.Width <= 0 || update.Height <= 0)
					return;
				dirty = new Rectangle(update.Left / scale, update.Top / scale, update.Width / scale, update.Height / scale);

				using (var canvas = new SKCanvas(bitmap))
				{
					canvas.ClipRect(update);
					canvas.Clear(Background());
					canvas.Scale((float)scale);
					using (var ctx = new SkiaDrawingContext(canvas))
					{
						client.OnPrePaintCycle();
						painting = true;
						try
						{
							site.OnPaint(ctx);
						}
						finally
						{
							painting = false;
							client.OnPostPaintCycle();
						}
					}
					canvas.Flush();
				}
				Blit(hdc, width, height);
			}
			finally
			{
				WindowNative.EndPaint(hWnd, ref ps);
			}
		}

		SKColor Background()
		{
			if (BackgroundColor.HasValue)
				return BackgroundColor.Value.ToSK();
			uint c = WindowNative.GetSysColor(15 /* COLOR_BTNFACE */);
			return new SKColor((byte)(c & 0xFF), (byte)((c >> 8) & 0xFF), (byte)((c >> 16) & 0xFF));
		}

		void EnsureBitmap(int width, int height)
		{
			if (bitmap != null && bitmap.Width == width && bitmap.Height == height)
				return;
			if (bitmap != null)
				bitmap.Dispose();
			bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
		}

		void Blit(IntPtr hdc, int width, int height)
		{
			// A negative height makes the DIB top-down, the row order of the SKBitmap. The paint
			// clip limits the copy to the update region.
			var bmi = new WindowNative.BITMAPINFOHEADER();
			bmi.biSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WindowNative.BITMAPINFOHEADER));
			bmi.biWidth = width;
			bmi.biHeight = -height;
			bmi.biPlanes = 1;
			bmi.biBitCount = 32;
			bmi.biCompression = 0;
			WindowNative.SetDIBitsToDevice(hdc, 0, 0, (uint)width, (uint)height, 0, 0, 0, (uint)height, bitmap.GetPixels(), ref bmi, 0);
		}

		protected internal override void OnSizeChanged()
		{
			// The bitmap is remade at the new size on the next paint.
		}

		public override void Dispose()
		{
			if (bitmap != null)
			{
				bitmap.Dispose();
				bitmap = null;
			}
		}
	}
}
