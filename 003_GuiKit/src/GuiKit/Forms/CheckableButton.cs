/*
 * Wraps a native BUTTON window. The check state lives in the native control and is read and
 * written by message. A reflected BN_CLICKED notification is routed to the overridable OnClick,
 * which invokes the Click delegate.
 */
using System;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// Base of the native check box and radio button: a BUTTON window of the given style whose
	/// check state is read and set through BM_GETCHECK/BM_SETCHECK.
	/// </summary>
	public abstract class CheckableButton : Control
	{
		protected const uint BM_GETCHECK = 0x00F0, BM_SETCHECK = 0x00F1;
		/// <summary>
		/// This is WM_COMMAND offset by 0x1C00, as it arrives back at this control.
		/// </summary>
		const uint WM_COMMAND_REFLECTED = 0x1C00 + 0x0111;
		const int BN_CLICKED = 0;
		protected const int BST_CHECKED = 1;

		string text;

		public Action Click;

		protected CheckableButton(string text, uint buttonStyle)
		{
			// Null text becomes empty, so mnemonic lookup and measuring never see null.
			this.text = text ?? string.Empty;
			CreateNative("BUTTON", Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_TABSTOP | buttonStyle, 0);
			handle.Text = this.text;
		}

		public bool Checked
		{
			// An indeterminate state (2) reads as false here.
			get { return SendMessage(BM_GETCHECK, IntPtr.Zero, IntPtr.Zero).ToInt32() == BST_CHECKED; }
			set { SendMessage(BM_SETCHECK, (IntPtr)(value ? BST_CHECKED : 0), IntPtr.Zero); }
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
			// The result is the measured text plus a fixed 20 in width, with a height of at least
			// 17.
			return new Size(s.Width + 20, Math.Max(s.Height, 17));
		}

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			// The high word of wParam is the notification code, and BN_CLICKED is 0.
			if (message == WM_COMMAND_REFLECTED && ((int)wParam.ToInt64() >> 16) == BN_CLICKED)
			{
				OnClick();
				return IntPtr.Zero;
			}
			return base.WndProc(message, wParam, lParam);
		}
	}
}
