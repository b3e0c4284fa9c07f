using System;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;
using SkiaSharp;

namespace GuiKit.Forms
{
	/// <summary>
	/// Skia drawing into GDI: 32-bit top-down DIB sections wrapped as Skia surfaces.
	/// </summary>
	internal static class NativeBitmap
	{
		[StructLayout(LayoutKind.Sequential)]
		struct BITMAPINFOHEADER
		{
			public int biSize, biWidth, biHeight;
			public short biPlanes, biBitCount;
			public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
		}

		[DllImport("gdi32.dll")]
		static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr hSection, uint offset);

		[DllImport("gdi32.dll")]
		static extern IntPtr CreateCompatibleDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		static extern bool DeleteDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		public static extern bool DeleteObject(IntPtr obj);

		[DllImport("gdi32.dll")]
		static extern bool BitBlt(IntPtr hdc, int x, int y, int cx, int cy, IntPtr hdcSrc, int x1, int y1, uint rop);

		const uint SRCCOPY = 0x00CC0020;

		/// <summary>
		/// A w x h DIB section whose pixels a Skia surface of the given alpha type draws into.
		/// </summary>
		public static IntPtr Create(int w, int h, SKAlphaType alpha, Action<SKCanvas> draw)
		{
			var bmi = new BITMAPINFOHEADER { biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER)), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
			IntPtr bits;
			var hbm = CreateDIBSection(IntPtr.Zero, ref bmi, 0, out bits, IntPtr.Zero, 0);
			if (hbm == IntPtr.Zero)
				return IntPtr.Zero;
			using (var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, alpha), bits, w * 4))
			{
				if (surface != null)
				{
					surface.Canvas.Clear(SKColors.Transparent);
					draw(surface.Canvas);
					surface.Canvas.Flush();
				}
			}
			return hbm;
		}

		/// <summary>
		/// The bitmap scaled to w x h, as a DIB for image lists (straight alpha).
		/// </summary>
		public static IntPtr FromBitmap(Bitmap bitmap, int w, int h)
		{
			return Create(w, h, SKAlphaType.Unpremul, c =>
			{
				using (var paint = new SKPaint { IsAntialias = true })
					c.DrawBitmap(bitmap.SKBitmap, new SKRect(0, 0, w, h), paint);
			});
		}

		/// <summary>
		/// Draws off-screen, then copies the result to the device context in one go.
		/// </summary>
		public static void Paint(IntPtr hdc, int w, int h, Action<SKCanvas> draw)
		{
			var hbm = Create(w, h, SKAlphaType.Premul, draw);
			if (hbm == IntPtr.Zero)
				return;
			var mem = CreateCompatibleDC(hdc);
			var old = Win32.SelectObject(mem, hbm);
			BitBlt(hdc, 0, 0, w, h, mem, 0, 0, SRCCOPY);
			Win32.SelectObject(mem, old);
			DeleteDC(mem);
			DeleteObject(hbm);
		}

		/// <summary>
		/// A system colour (GetSysColor index) as a toolkit colour.
		/// </summary>
		public static Color SysColor(int index)
		{
			uint c = Win32.GetSysColor(index);
			return new Color(0xFF000000u | ((c & 0xFF) << 16) | (c & 0xFF00) | ((c >> 16) & 0xFF));
		}
	}
}
