using System;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// A native radio button. In a ViewGroup with RadioGroup set, clicking one unchecks the
	/// group's other radio buttons.
	/// </summary>
	public class RadioButton : Control
	{
		const uint BS_RADIOBUTTON = 0x0004;
		const uint BM_GETCHECK = 0x00F0, BM_SETCHECK = 0x00F1;
		const uint WM_COMMAND_REFLECTED = 0x1C00 + 0x0111;
		const int BN_CLICKED = 0;

		string text;

		public Action Click;

		public RadioButton(string text)
		{
			this.text = text ?? string.Empty;
			CreateNative("BUTTON", Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_TABSTOP | BS_RADIOBUTTON, 0);
			handle.Text = this.text;
		}

		public bool Checked
		{
			get { return SendMessage(BM_GETCHECK, IntPtr.Zero, IntPtr.Zero).ToInt32() == 1; }
			set { SendMessage(BM_SETCHECK, (IntPtr)(value ? 1 : 0), IntPtr.Zero); }
		}

		public virtual void OnClick()
		{
			var group = Parent as ViewGroup;
			if (group != null && group.RadioGroup)
				group.SelectRadio(this);
			else
				Checked = true;
			Click?.Invoke();
		}

		internal override char GetMnemonic()
		{
			return Mnemonic.FromText(text);
		}

		public override Size SizeToFit(Size size)
		{
			var s = Font.MeasureStringOS(text, new Size(double.MaxValue, double.MaxValue), SystemMetrics.FormsScale);
			return new Size(s.Width + 20, Math.Max(s.Height, 17));
		}

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			if (message == WM_COMMAND_REFLECTED && ((int)wParam.ToInt64() >> 16) == BN_CLICKED)
			{
				OnClick();
				return IntPtr.Zero;
			}
			return base.WndProc(message, wParam, lParam);
		}
	}
}
