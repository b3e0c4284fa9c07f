/*
 * Wraps a native Win32 push button that can show a caption, an arrow glyph or a drop-down arrow.
 * Caption and special-glyph text are written to the native window, so a special button's glyph is
 * not overwritten by Text. Clicks arrive through WndProc and go to OnClick, which runs the Click
 * handler or else the cancel, default and pop-up menu behaviour. Drop-arrow buttons also take up
 * and down keys as clicks and paint an extra glyph after the normal paint.
 */
using System;
using System.Windows.Automation.Provider;

using System.Runtime.InteropServices;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	public class Button : Control
	{
		string text;
		SpecialButton specialButton;
		bool isDefault;
		bool isCancel;
		bool hasDropArrow;
		Menu popupMenu;
		/// <summary>
		/// Next control id handed out by AllocateControlId; shared by every button.
		/// </summary>
		static short buttonNum = 100;
		bool popupBelow = true;

		public Button(string caption = null)
		{
			// The native window is created first because the Text setter writes to it.
			impl_StandardInit();
			Text = caption;
			MinWidth = 90;
		}
		public Button(SpecialButton special) : this()
		{
			SpecialButton = special;
		}

		public override string ToString()
		{
			return String.Format(ResourceStrings.kz(65668937), Text);
		}

		public string Text
		{
			get => text; set
			{
				text = value;
				// Special buttons keep their glyph; the caption is stored but not shown.
				if (specialButton == SpecialButton.None) {
					impl_sync_text(value);
				}
			}
		}
		public SpecialButton SpecialButton
		{
			get => specialButton;
			set
			{
				// Special buttons are narrow glyph buttons, so the 90 minimum set by the
				// constructor is lowered.
				MinWidth = 32;
				specialButton = value;
				impl_SpecialButtonChanged();
			}
		}
		public bool IsDefault
		{
			get => isDefault; set
			{
				isDefault = value;
				impl_DefaultChanged();
			}
		}
		public bool IsCancel
		{
			get => isCancel; set
			{
				isCancel = value;
				impl_CancelChanged();
			}
		}
		public bool HasDropArrow
		{
			get => hasDropArrow; set
			{
				hasDropArrow = value;
				impl_HasDropArrowChanged();
			}
		}
		public Menu PopupMenu
		{
			get => popupMenu; set => popupMenu = value;
		}

		public bool PopupMenuBelow
		{
			get => popupBelow; set => popupBelow = value;
		}

		public override Size SizeToFit(Size size)
		{
			if (specialButton == SpecialButton.None) {
				// Width is the unbounded text width plus padding, 20 or 40 with a drop arrow;
				// height is the standard control height.
				return new Size(Font.MeasureStringOS(Text, new Size(double.MaxValue, double.MaxValue), SystemMetrics.FormsScale).Width + impl_ExtraWidth(), Control.StandardHeight);
			}
			else {
				return new Size(impl_SpecialWidth(), Control.StandardHeight);
			}
		}

		public System.Action Click;
		public virtual void OnClick()
		{
			if (this.Visibility != Visibility.Visible)
				return;
			if (!this.Enabled)
				return;
			// A Click handler replaces all built-in behaviour; without one, cancel, default and
			// menu actions can each run, in that order.
			if (Click != null) {
				Click();
				return;
			}
			if (IsCancel) {
				Form.DoCancel();
			}
			if (IsDefault) {
				Form.DoDefault();
			}
			if (PopupMenu != null) {
				impl_ShowDropDown();
			}
		}

		internal override char GetMnemonic()
		{
			return Mnemonic.FromText(Text);
		}
		void impl_StandardInit()
		{
			CreateNative(ResourceStrings.kz(65670014), 0x50032000u /* WS_CHILD | WS_VISIBLE | WS_GROUP | WS_TABSTOP | BS_MULTILINE */, 0);
		}
		void impl_sync_text(string a)
		{
			handle.Text = a;
		}
		void impl_DefaultChanged()
		{
			var f = Form;
			if (f != null) {
				// Without a form there is nothing to update; the change is picked up when the
				// button later belongs to one.
				f.impl_ResetDefaultButtonAfterCurrentMessage();
			}
		}
		void impl_CancelChanged()
		{
			// Gives the native control the IDCANCEL id (2), or clears it to 0 so AllocateControlId
			// can assign one later.
			Win32.SetWindowLong(handle.Handle, Win32.GWL_ID, (uint)(isCancel == true ? 0x0002 /* IDCANCEL */ : 0));
		}
		void impl_HasDropArrowChanged()
		{
		}
		double impl_ExtraWidth()
		{
			return 20 + (HasDropArrow ? 20 : 0);
		}
		double impl_SpecialWidth()
		{
			return Font.MeasureStringOS(ResourceStrings.kz(65668956), new Size(double.MaxValue, double.MaxValue), SystemMetrics.FormsScale).Width;
		}
		protected override void OnFontChanged()
		{
			// Glyph buttons always use the fixed special font so their arrow characters render
			// from it regardless of the control's Font.
			var f = specialButton == SpecialButton.None ? Font : GetDefaultFont();
			// The last argument 1 asks the control to redraw with the new font.
			handle.SendMessage(Win32.WM_SETFONT, f.HandleAtScale(SystemMetrics.FormsScale * WindowScale, true), (IntPtr)(int)1);
		}

		void impl_SpecialButtonChanged()
		{
			// The font is set before the glyph text; SpecialButton.None sets no text here.
			OnFontChanged();
			switch (specialButton) {
				case SpecialButton.UpArrow:
					impl_sync_text(ResourceStrings.kz(65668948));
					return;
				case SpecialButton.DownArrow:
					impl_sync_text(ResourceStrings.kz(65668908));
					return;
				case SpecialButton.LeftArrow:
					impl_sync_text(ResourceStrings.kz(65668900));
					return;
				case SpecialButton.RightArrow:
					impl_sync_text(ResourceStrings.kz(65668924));
					return;
				case SpecialButton.DropDownArrow:
					impl_sync_text(ResourceStrings.kz(65668916));
					return;
			}
		}

		void impl_ShowDropDown()
		{
			Win32.RECT r;
			Win32.GetWindowRect(handle.Handle, out r);
			var param = new Win32.TPMPARAMS();
			param.size = (uint)Marshal.SizeOf(typeof(Win32.TPMPARAMS));
			param.rcExclude = r;
			// The button rectangle is excluded so the menu opens beside it instead of covering it;
			// menu commands go to the form window.
			Win32.TrackPopupMenuEx(popupMenu.Handle, 0 /* TPM_LEFTBUTTON */, popupBelow ? r.Left : r.Right, popupBelow ? r.Bottom : r.Top, this.Form.Handle, ref param);
		}

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{

			// The high word of wParam holds the notification code, and only a click notification
			// is handled.
			if (message == 0x1D11 && ((int)wParam >> 16) == Win32.BN_CLICKED) {
				OnClick();
				return IntPtr.Zero;
			}
			if (message == Win32.WM_GETDLGCODE && HasDropArrow) {
				// Asking for arrow keys stops dialog navigation from taking them, so the key-down
				// branch below sees them.
				return (IntPtr)(base.WndProc(message, wParam, lParam).ToInt32() | 0x0001 /* DLGC_WANTARROWS */); ;
			}
			if (HasDropArrow) {
				if (message == 0x0100 /* WM_KEYDOWN */ || message == 0x0104 /* WM_SYSKEYDOWN */) {
					var num = wParam.ToInt32();
					if (num == 40 /* VK_DOWN */ || num == 38 /* VK_UP */) {
						OnClick();
						return IntPtr.Zero;
					}
				}
			}

			// The default paint runs first so the drop glyph is drawn on top of it.
			var ret = base.WndProc(message, wParam, lParam);

			if (message == Win32.WM_PAINT && hasDropArrow) {
				var dc = Win32.GetDC(Handle);
				// Mode 1 draws the glyph without filling its background.
				Win32.SetBkMode(dc, 1);
				Win32.SetTextColor(dc, Win32.GetSysColor(ElementSysColor.BtnText));
				var fonth = GetDefaultFont().HandleAtScale(SystemMetrics.FormsScale * WindowScale, true);
				var old_value = Win32.SelectObject(dc, fonth);
				var r = new Win32.RECT();
				Win32.GetClientRect(handle.Handle, out r);
				// Keeps the glyph 5 units from the right edge at the current scale.
				r.Right -= (int)(5 * SystemMetrics.FormsScale * WindowScale);
				Win32.DrawText(dc, ResourceStrings.kz(65668876), 1 /* lpchText.length */, ref r, Win32.DT_RIGHT | Win32.DT_VCENTER | Win32.DT_SINGLELINE);
				Win32.SelectObject(dc, old_value);
				Win32.ReleaseDC(handle.Handle, dc);
			}
			return ret;
		}

		internal short AllocateControlId()
		{
			var num = (short)Win32.GetWindowLong(handle.Handle, Win32.GWL_ID);
			// An id of 0 means none is assigned yet; existing ids such as IDCANCEL are kept.
			if (num == 0) {
				num = buttonNum++;
				if (num < 100) {
					// When the short counter wraps to a negative value, ids below 100 are replaced
					// with 100.
					num = 100;
				}
				Win32.SetWindowLong(handle.Handle, Win32.GWL_ID, (uint)num);
			}
			return num;
		}

		static Font specialFont;
		internal static Font GetDefaultFont()
		{
			if (specialFont == null) {
				// Created once on first use and shared by every glyph button.
				specialFont = new Font(ResourceStrings.kz(65668868), 16, false);
			}
			return specialFont;
		}


	}
}
