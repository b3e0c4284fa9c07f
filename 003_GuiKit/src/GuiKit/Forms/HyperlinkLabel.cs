/*
 * Draws its text in the link colour with a one-unit underline, shows the hand cursor while the
 * pointer is over it, and opens URL through the shell when the left button goes down. Changing
 * Text re-measures and redraws, while alignment changes only redraw.
 */
using System;
using System.Diagnostics;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// Underlined link-coloured text that opens URL in the browser when clicked.
	/// </summary>
	public class HyperlinkLabel : PaintedControl
	{
		const uint WM_SETCURSOR = 0x0020;
		const int IDC_HAND = 32649;

		string text;
		Gravity textAlignment = Gravity.Left | Gravity.CenterVertical;

		public HyperlinkLabel(string text)
		{
			this.text = text ?? string.Empty;
		}

		public string URL { get; set; }

		public string Text
		{
			get { return text; }
			set
			{
				text = value ?? string.Empty;
				OnMeasureChanged();
				Redraw();
			}
		}

		public Gravity TextAlignment
		{
			get { return textAlignment; }
			set { textAlignment = value; Redraw(); }
		}

		public override Size SizeToFit(Size size)
		{
			var s = Font.MeasureStringOS(text, new Size(double.MaxValue, double.MaxValue), SystemMetrics.FormsScale);
			// At least 17 units tall even for empty text.
			return new Size(s.Width + 2, Math.Max(s.Height, 17));
		}

		protected override void OnDraw(DrawingContext ctx, Size size)
		{
			var color = SystemColor(IsEffectivelyEnabled ? COLOR_HOTLIGHT : COLOR_GRAYTEXT);
			var ts = Font.MeasureString(text, 1);
			// The text box is no wider than the control, so the underline stops at the edge where
			// the ellipsis cuts the text.
			var r = new Rectangle(Vector.Zero, size).ApplyGravity(new Size(Math.Min(ts.Width, size.Width), ts.Height), textAlignment);
			ctx.DrawText(text, r, Font, color, LineBreakMode.Ellipsis, Gravity.TopLeft);
			// The underline is the bottom unit-high strip of the text box.
			ctx.FillRectangle(new Rectangle(r.Left, r.Bottom - 1, r.Width, 1), color);
		}

		/// <summary>
		/// Opens URL with the shell.
		/// </summary>
		public virtual void OnClick()
		{
			// With no URL a click does nothing.
			if (string.IsNullOrEmpty(URL))
				return;
			try
			{
				// A failure to start the process is caught and ignored, so a click never throws
				// for these two exception types.
				Process.Start(new ProcessStartInfo(URL) { UseShellExecute = true });
			}
			catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
			{
			}
		}

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern IntPtr LoadCursor(IntPtr hInstance, IntPtr name);

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			if (message == WM_SETCURSOR)
			{
				// Returning 1 tells Windows the cursor is set, so it does not reset it to the
				// class cursor.
				Win32.SetCursor(LoadCursor(IntPtr.Zero, (IntPtr)IDC_HAND));
				return (IntPtr)1;
			}
			if (message == Win32.WM_LBUTTONDOWN)
			{
				// The link fires on button down, not on release.
				OnClick();
				return IntPtr.Zero;
			}
			return base.WndProc(message, wParam, lParam);
		}
	}
}
