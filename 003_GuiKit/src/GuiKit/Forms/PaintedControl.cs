using System;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// Base of the forms controls that draw themselves: a plain child window painted through a
	/// drawing context in forms units.
	/// </summary>
	public abstract class PaintedControl : Control
	{
		const uint WM_ENABLE = 0x000A, WM_ERASEBKGND = 0x0014;
		protected const int COLOR_WINDOW = 5, COLOR_WINDOWTEXT = 8, COLOR_BTNFACE = 15, COLOR_GRAYTEXT = 17, COLOR_HIGHLIGHT = 13, COLOR_HIGHLIGHTTEXT = 14, COLOR_BTNSHADOW = 16, COLOR_HOTLIGHT = 26;

		protected PaintedControl(uint extraStyle = 0)
		{
			CreateNative(GenericWindow.ClassName, Win32.WS_CHILD | Win32.WS_VISIBLE | extraStyle, 0);
		}

		/// <summary>
		/// Draws the whole control; size is the client area in forms units.
		/// </summary>
		protected abstract void OnDraw(DrawingContext ctx, Size size);

		/// <summary>
		/// Paints the control again.
		/// </summary>
		public void Redraw()
		{
			if (Handle != IntPtr.Zero)
				Win32.InvalidateRect(Handle, IntPtr.Zero, false);
		}

		/// <summary>
		/// The enabled state of this view and all views above it, which is what the control shows.
		/// </summary>
		protected bool IsEffectivelyEnabled
		{
			get
			{
				return Handle == IntPtr.Zero ? Enabled : IsWindowEnabled(Handle);
			}
		}

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern bool IsWindowEnabled(IntPtr hWnd);

		protected static Color SystemColor(int index)
		{
			return NativeBitmap.SysColor(index);
		}

		/// <summary>
		/// A point of a mouse message's lParam, in forms units.
		/// </summary>
		protected Vector PointFromLParam(IntPtr lParam)
		{
			long l = lParam.ToInt64();
			return new Vector((short)(l & 0xFFFF) / PixelScale, (short)((l >> 16) & 0xFFFF) / PixelScale);
		}

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			if (message == WM_ERASEBKGND)
				return (IntPtr)1;
			if (message == WM_ENABLE)
				Redraw();
			if (message == Win32.WM_PAINT)
			{
				Win32.PAINTSTRUCT ps;
				var hdc = Win32.BeginPaint(Handle, out ps);
				Win32.RECT rc;
				Win32.GetClientRect(Handle, out rc);
				int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
				if (w > 0 && h > 0)
				{
					double scale = PixelScale;
					NativeBitmap.Paint(hdc, w, h, canvas =>
					{
						using (var ctx = new SkiaDrawingContext(canvas))
						{
							ctx.Scale(scale);
							ctx.Clear(SystemColor(COLOR_BTNFACE));
							OnDraw(ctx, new Size(w / scale, h / scale));
						}
					});
				}
				Win32.EndPaint(Handle, ref ps);
				return IntPtr.Zero;
			}
			return base.WndProc(message, wParam, lParam);
		}

		protected override void OnLayout(Rectangle newPosition)
		{
			base.OnLayout(newPosition);
			Redraw();
		}
	}
}
