/*
 * Wraps a native static text control, whose alignment is fixed by style bits when it is created,
 * so changing TextAlignment builds a new control with the stored text. Text changes go straight to
 * the control and trigger a re-measure.
 */
using System;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// A native static text control.
	/// </summary>
	public class Label : Control
	{
		const uint SS_LEFT = 0x0000, SS_CENTER = 0x0001, SS_RIGHT = 0x0002, SS_NOPREFIX = 0x0080, SS_CENTERIMAGE = 0x0200;

		string text;
		Gravity textAlignment = Gravity.Left;

		public Label() : this(null)
		{
		}

		public Label(string text)
		{
			this.text = text ?? string.Empty;
			CreateLabel();
		}

		void CreateLabel()
		{
			// Any horizontal gravity other than right or centre gives left alignment.
			uint align = SS_LEFT;
			var h = textAlignment & Gravity.HorizontalMask;
			if (h == Gravity.Right)
				align = SS_RIGHT;
			else if (h == Gravity.CenterHorizontal)
				align = SS_CENTER;
			// Vertical centring only works for a single line.
			if ((textAlignment & Gravity.VerticalMask) == Gravity.CenterVertical)
				align |= SS_CENTERIMAGE;
			// SS_NOPREFIX shows an ampersand as itself instead of underlining the next letter.
			CreateNative("STATIC", Win32.WS_CHILD | Win32.WS_VISIBLE | SS_NOPREFIX | align, 0);
			handle.Text = text;
		}

		public string Text
		{
			get { return text; }
			set
			{
				value = value ?? string.Empty;
				// Setting the same text skips the native update and the re-measure.
				if (text == value)
					return;
				text = value;
				handle.Text = value;
				OnMeasureChanged();
			}
		}

		/// <summary>
		/// Alignment of the text in the label; changing it recreates the control.
		/// </summary>
		public Gravity TextAlignment
		{
			get { return textAlignment; }
			set
			{
				if (textAlignment == value)
					return;
				textAlignment = value;
				CreateLabel();
			}
		}

		public override Size SizeToFit(Size size)
		{
			var s = Font.MeasureStringOS(text, size, SystemMetrics.FormsScale);
			// The height is never below one line, so an empty label keeps the height of a line of
			// text.
			return new Size(s.Width, Math.Max(s.Height, Font.MeasureStringOS("X", size, SystemMetrics.FormsScale).Height));
		}
	}
}
