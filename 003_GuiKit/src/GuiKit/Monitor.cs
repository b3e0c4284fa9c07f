/*
 * Wraps a native monitor handle for display geometry and scaling. Instances come only from
 * FromWindow or FromNativePoint, which ask for the nearest monitor. Each property queries the
 * handle afresh, so nothing is cached. Two Monitor objects for one display compare equal by
 * handle.
 */
using System;
using System.Runtime.InteropServices;

namespace GuiKit
{
	/// <summary>
	/// One display, with its bounds and work area in native (device) pixels.
	/// </summary>
	public sealed class Monitor
	{
		const uint MONITOR_DEFAULTTONEAREST = 2;

		[StructLayout(LayoutKind.Sequential)]
		struct MONITORINFO
		{
			public int cbSize;
			public WinInterop.Win32.RECT rcMonitor;
			public WinInterop.Win32.RECT rcWork;
			public uint dwFlags;
		}

		[DllImport("user32.dll")]
		static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

		[DllImport("user32.dll")]
		static extern IntPtr MonitorFromPoint(long pt, uint dwFlags);

		[DllImport("user32.dll")]
		static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

		[DllImport("shcore.dll")]
		static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

		readonly IntPtr handle;

		Monitor(IntPtr handle)
		{
			this.handle = handle;
		}

		public IntPtr Handle
		{
			get { return handle; }
		}

		public static Monitor FromWindow(IntPtr hWnd)
		{
			var h = MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST);
			return h == IntPtr.Zero ? null : new Monitor(h);
		}

		public static Monitor FromNativePoint(Vector pt)
		{
			// POINT is passed by value as one 64-bit word: x in the low half, y in the high half.
			long packed = ((long)(int)Math.Round(pt.Y) << 32) | (uint)(int)Math.Round(pt.X);
			// Because x goes through uint, a negative x such as -1 stays 0xFFFFFFFF in the low
			// half and does not spill into y's half.
			var h = MonitorFromPoint(packed, MONITOR_DEFAULTTONEAREST);
			return h == IntPtr.Zero ? null : new Monitor(h);
		}

		MONITORINFO Info
		{
			get
			{
				var mi = new MONITORINFO();
				// cbSize must be set before GetMonitorInfo fills the struct; every NativeBounds or
				// NativeWorkBounds read repeats this call.
				mi.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
				GetMonitorInfo(handle, ref mi);
				return mi;
			}
		}

		static Rectangle ToRectangle(WinInterop.Win32.RECT r)
		{
			// RECT holds right and bottom edges, so Left 1920 and Right 3840 give a width of 1920.
			return new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
		}

		public Rectangle NativeBounds
		{
			get { return ToRectangle(Info.rcMonitor); }
		}

		public Rectangle NativeWorkBounds
		{
			get { return ToRectangle(Info.rcWork); }
		}

		/// <summary>
		/// Effective DPI of the monitor; 96 when it cannot be read.
		/// </summary>
		public double Dpi
		{
			get
			{
				try
				{
					uint x, y;
					// A failed call or a zero x falls through to 96; only the horizontal value is
					// used.
					if (GetDpiForMonitor(handle, 0, out x, out y) == 0 && x > 0)
						return x;
				}
				catch (DllNotFoundException)
				{
				}
				catch (EntryPointNotFoundException)
				{
				}
				return 96;
			}
		}

		public double Scale
		{
			// For example, 144 DPI gives 1.5, and the 96 fallback gives 1.
			get { return Dpi / 96.0; }
		}

		public override bool Equals(object obj)
		{
			var m = obj as Monitor;
			return m != null && m.handle == handle;
		}

		public override int GetHashCode()
		{
			return handle.GetHashCode();
		}
	}
}
