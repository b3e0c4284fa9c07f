using System;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// A native check box.
	/// </summary>
	public class CheckBox : Control
	{
		const uint BS_AUTOCHECKBOX = 0x0003;
		const uint BM_GETCHECK = 0x00F0, BM_SETCHECK = 0x00F1;
		const uint WM_COMMAND_REFLECTED = 0x1C00 + 0x0111;
		const int BN_CLICKED = 0;
		const int BST_CHECKED = 1, BST_INDETERMINATE = 2;

		string text;

		public Action Click;

		public CheckBox(string text)
		{
			this.text = text ?? string.Empty;
			CreateNative("BUTTON", Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_TABSTOP | BS_AUTOCHECKBOX, 0);
			handle.Text = this.text;
		}

		public bool Checked
		{
			get { return SendMessage(BM_GETCHECK, IntPtr.Zero, IntPtr.Zero).ToInt32() == BST_CHECKED; }
			set { SendMessage(BM_SETCHECK, (IntPtr)(value ? BST_CHECKED : 0), IntPtr.Zero); }
		}

		public bool Value
		{
			get { return Checked; }
			set { Checked = value; }
		}

		/// <summary>
		/// Null when the box shows the indeterminate state.
		/// </summary>
		public bool? IsChecked
		{
			get
			{
				var state = SendMessage(BM_GETCHECK, IntPtr.Zero, IntPtr.Zero).ToInt32();
				if (state == BST_INDETERMINATE)
					return null;
				return state == BST_CHECKED;
			}
		}

		/// <summary>
		/// Flips the box as a click would, Click included.
		/// </summary>
		public void Toggle()
		{
			Checked = !Checked;
			OnClick();
		}

		public virtual void OnClick()
		{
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
