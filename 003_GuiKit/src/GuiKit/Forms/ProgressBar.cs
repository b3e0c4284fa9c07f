/*
 * Wraps the native progress control. A 0..1 fraction maps onto the integer range 0..10000, which
 * is set once in the constructor.
 */
using System;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// A native progress bar showing a fraction from 0 to 1.
	/// </summary>
	public class ProgressBar : Control
	{
		const uint PBM_SETPOS = 0x0402, PBM_SETRANGE32 = 0x0406;
		const int Range = 10000;

		double value;

		public ProgressBar()
		{
			CreateNative("msctls_progress32", Win32.WS_CHILD | Win32.WS_VISIBLE, 0);
			SendMessage(PBM_SETRANGE32, IntPtr.Zero, (IntPtr)Range);
		}

		public double Value
		{
			get { return value; }
			set
			{
				// NaN becomes 0 and other values are clamped, so 0.37 sends position 3700.
				this.value = Math.Max(0, Math.Min(1, double.IsNaN(value) ? 0 : value));
				SendMessage(PBM_SETPOS, (IntPtr)(int)Math.Round(this.value * Range), IntPtr.Zero);
			}
		}

		public override Size SizeToFit(Size size)
		{
			return new Size(200, 18);
		}
	}
}
