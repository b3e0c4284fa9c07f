/*
 * A native track bar whose integer positions 0..1000 are exposed as a 0..1 fraction. Value reads
 * the position back from the control each time, and user moves arrive as a reflected scroll
 * message that raises ValueChanged.
 */
using System;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// A native horizontal track bar for a value from 0 to 1.
	/// </summary>
	public class Slider : Control
	{
		const uint TBS_HORZ = 0x0000, TBS_NOTICKS = 0x0010, TBS_BOTH = 0x0008;
		const uint TBM_GETPOS = 0x0400, TBM_SETPOS = 0x0405, TBM_SETRANGEMIN = 0x0407, TBM_SETRANGEMAX = 0x0408, TBM_SETPAGESIZE = 0x0415, TBM_SETLINESIZE = 0x0417;
		const uint WM_HSCROLL_REFLECTED = 0x1C00 + 0x0114;
		const int Range = 1000;

		/// <summary>
		/// Called when the user moves the slider (not when Value is set from code).
		/// </summary>
		public Action ValueChanged;

		public Slider()
		{
			CreateNative("msctls_trackbar32", Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_TABSTOP | TBS_HORZ | TBS_NOTICKS | TBS_BOTH, 0);
			SendMessage(TBM_SETRANGEMIN, IntPtr.Zero, IntPtr.Zero);
			// wParam 1 asks the control to redraw with the new range.
			SendMessage(TBM_SETRANGEMAX, (IntPtr)1, (IntPtr)Range);
			// Arrow keys step by 10 positions (0.01) and page keys by 100 (0.1).
			SendMessage(TBM_SETLINESIZE, IntPtr.Zero, (IntPtr)(Range / 100));
			SendMessage(TBM_SETPAGESIZE, IntPtr.Zero, (IntPtr)(Range / 10));
		}

		public double Value
		{
			// The stored position is rounded, so after setting 0.3337 this returns 0.334.
			get { return SendMessage(TBM_GETPOS, IntPtr.Zero, IntPtr.Zero).ToInt32() / (double)Range; }
			set
			{
				var v = Math.Max(0, Math.Min(1, double.IsNaN(value) ? 0 : value));
				SendMessage(TBM_SETPOS, (IntPtr)1, (IntPtr)(int)Math.Round(v * Range));
			}
		}

		public virtual void OnValueChanged()
		{
			ValueChanged?.Invoke();
		}

		public override Size SizeToFit(Size size)
		{
			return new Size(150, StandardHeight);
		}

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			if (message == WM_HSCROLL_REFLECTED)
			{
				OnValueChanged();
				return IntPtr.Zero;
			}
			return base.WndProc(message, wParam, lParam);
		}
	}
}
