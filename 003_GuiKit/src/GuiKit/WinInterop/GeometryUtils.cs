/*
 * Converts between the toolkit's double-precision geometry and Win32 integer structures by
 * multiplying by a scale factor on the way out and dividing by it on the way back.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace GuiKit.WinInterop
{
	[ComVisibleAttribute (false)]
	public static class GeometryUtils
	{
		/// <summary>
		/// The int cast truncates toward zero: a width of 10.7 at scale 1.0 becomes 10.
		/// </summary>
		public static Win32.SIZE ToWin32 (this Size size, double scale)
		{
			return new Win32.SIZE ((int)(size.Width * scale), (int)(size.Height * scale));
		}
		
		public static Win32.POINT ToWin32 (this Vector size, double scale)
		{
			return new Win32.POINT ((int)(size.X * scale), (int)(size.Y * scale));
		}

		public static Size FromWin32 (this Win32.SIZE size, double scale)
		{
			return new Size ((double)size.Width / scale, (double)size.Height / scale);
		}
		
		public static Vector FromWin32 (this Win32.POINT point, double scale)
		{
			return new Vector ((double)point.X / scale, (double)point.Y / scale);
		}

		/// <summary>
		/// Left and top are rounded, but right and bottom are rounded up, so the integer rect
		/// always reaches the far edges. At scale 1.5, a right edge of 10.2 gives 15.3, which
		/// becomes 16 here but 15 in ToWin32.
		/// </summary>
		public static Win32.RECT ToWin32Encompasing (this Rectangle r, double scale)
		{
			return new Win32.RECT ((int)Math.Round (r.Left * scale), (int)Math.Round (r.Top * scale), (int)Math.Ceiling (r.Right * scale), (int)Math.Ceiling (r.Bottom * scale));
		}

		public static Win32.RECT ToWin32 (this Rectangle r, double scale)
		{
			return new Win32.RECT ((int)Math.Round (r.Left * scale), (int)Math.Round (r.Top * scale), (int)Math.Round (r.Right * scale, 0), (int)Math.Round (r.Bottom * scale, 0));
		}

		/// <summary>
		/// Uses the RECT's width and height, not its right and bottom, so the result is built from
		/// origin and size.
		/// </summary>
		public static Rectangle FromWin32 (this Win32.RECT r, double scale)
		{
			return new Rectangle ((double)r.Left / scale, (double)r.Top / scale, (double)r.Width / scale, (double)r.Height / scale);
		}
	}
}
