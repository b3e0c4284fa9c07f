namespace GuiKit.Forms
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;
	using GuiKit.Internal;
	using GuiKit.WinInterop;

	/// <summary>
	/// A native window holding a tree of forms views: the controls of every view inside it are
	/// children of this window, laid out to fill it. A form is a window client, or a view inside
	/// another form.
	/// </summary>
	public partial class Form
	{
		const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000, WS_CLIPSIBLINGS = 0x04000000;
		const uint WS_EX_CONTROLPARENT = 0x00010000;
		const uint WM_SIZE = 0x0005, WM_SETFOCUS = 0x0007, WM_ERASEBKGND = 0x0014, WM_COMMAND = 0x0111, WM_INITMENU = 0x0116, WM_INITMENUPOPUP = 0x0117;
		const uint WM_UNINITMENUPOPUP = 0x0125, WM_EXITMENULOOP = 0x0212, WM_DPICHANGED_AFTERPARENT = 0x02E3;
		const uint WM_CTLCOLORSTATIC = 0x0138, WM_CTLCOLORBTN = 0x0135;
		const uint BM_SETSTYLE = 0x00F4, BS_PUSHBUTTON = 0, BS_DEFPUSHBUTTON = 1;
		const uint WM_NEEDSLAYOUT = 0x0592;

		View _contentView;
		Window window;
		bool layoutPending;
		bool whiteBackground;
		IntPtr lastFocus;

		/// <summary>
		/// The view of this form that most recently took the keyboard focus.
		/// </summary>
		public View LastFocusedView { get; internal set; }

		public Form()
		{
			CreateNative(GenericWindow.ClassName, WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS, WS_EX_CONTROLPARENT);
		}

		public Form(View content) : this()
		{
			Content = content;
		}

		public View Content
		{
			get { return _contentView; }
			set
			{
				if (_contentView == value)
					return;
				if (_contentView != null)
					DetachChild(_contentView);
				_contentView = value;
				if (value != null)
					AttachChild(value);
				InvalidateLayout();
			}
		}

		/// <summary>
		/// The window this form is the client of, or null.
		/// </summary>
		public Window Window
		{
			get
			{
				if (window != null)
					return window;
				var f = HostForm;
				return f == null ? null : f.Window;
			}
		}

		public string DebugName { get; set; }

		/// <summary>
		/// Paints the form background in the window colour rather than the dialog face colour.
		/// </summary>
		public bool WhiteBackground
		{
			get { return whiteBackground; }
			set
			{
				whiteBackground = value;
				Win32.InvalidateRect(Handle, IntPtr.Zero, true);
			}
		}

		public bool Border { get; set; }

		protected override IEnumerable<View> GetSubViews()
		{
			return AllWindowSubViews();
		}

		/// <summary>
		/// Moves the native windows of a view subtree into this form's window.
		/// </summary>
		internal void AdoptNativeWindows(View child)
		{
			foreach (var v in child.NativeViews())
			{
				if (v.Handle != IntPtr.Zero && v != this)
					DpiContext.SetParent(v.Handle, Handle);
			}
		}

		/// <summary>
		/// Lays the content out again after the current message.
		/// </summary>
		public void InvalidateLayout()
		{
			if (layoutPending || Handle == IntPtr.Zero)
				return;
			layoutPending = true;
			Win32.PostMessage(Handle, WM_NEEDSLAYOUT, IntPtr.Zero, IntPtr.Zero);
		}

		/// <summary>
		/// Lays the content out to fill the form now.
		/// </summary>
		public void PerformLayout()
		{
			layoutPending = false;
			if (_contentView == null || Handle == IntPtr.Zero)
				return;
			Win32.RECT r;
			Win32.GetClientRect(Handle, out r);
			double s = PixelScale;
			var size = new Size((r.Right - r.Left) / s, (r.Bottom - r.Top) / s);
			_contentView.Measure(size.Width, size.Height);
			_contentView.Layout(new Rectangle(0, 0, size.Width, size.Height));
		}

		protected override void OnLayout(Rectangle newPosition)
		{
			base.OnLayout(newPosition);
			PerformLayout();
		}

		protected override Size OnMeasure(double parentWidth, double parentHeight)
		{
			return _contentView == null ? Size.Empty : _contentView.Measure(parentWidth, parentHeight);
		}

		public override void OnMeasureChanged()
		{
			// A nested form asks its own form to lay out again; every form lays itself out.
			var host = HostForm;
			if (host != null)
				host.InvalidateLayout();
			InvalidateLayout();
		}

		public override void OnLayoutChanged()
		{
			InvalidateLayout();
		}

		/// <summary>
		/// The user pressed Enter: runs the default button, or confirms the window.
		/// </summary>
		public void PerformDefault()
		{
			var button = Descendants(false, true).OfType<Button>().FirstOrDefault(b => b.IsDefault && b.Enabled && b.Visible);
			if (button != null)
				button.OnClick();
			else
				DoDefault();
		}

		/// <summary>
		/// Confirms the window (what a default button does).
		/// </summary>
		public void DoDefault()
		{
			var w = Window;
			if (w != null)
				w.OnOK();
		}

		/// <summary>
		/// Cancels the window (what a cancel button does).
		/// </summary>
		public void DoCancel()
		{
			var w = Window;
			if (w != null)
				w.OnClose();
		}

		/// <summary>
		/// Gives the default button its default look once the current message is handled.
		/// </summary>
		internal void impl_ResetDefaultButtonAfterCurrentMessage()
		{
			PostedCallback.Invoke(UpdateDefaultButton);
		}

		void UpdateDefaultButton()
		{
			foreach (var b in Descendants(false, true).OfType<Button>())
			{
				if (b.Handle != IntPtr.Zero)
					Win32.SendMessage(b.Handle, BM_SETSTYLE, (IntPtr)(b.IsDefault ? BS_DEFPUSHBUTTON : BS_PUSHBUTTON), (IntPtr)1);
			}
		}

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			IntPtr result = IntPtr.Zero;
			switch (message)
			{
				case WM_NEEDSLAYOUT:
					PerformLayout();
					return IntPtr.Zero;

				case WM_SIZE:
					PerformLayout();
					break;

				case WM_SETFOCUS:
					FocusFirstControl();
					return IntPtr.Zero;

				case WM_ERASEBKGND:
					{
						Win32.RECT r;
						Win32.GetClientRect(Handle, out r);
						Win32.FillRect(wParam, ref r, Win32.GetSysColorBrush(whiteBackground ? 5 /* COLOR_WINDOW */ : 15 /* COLOR_BTNFACE */));
						return (IntPtr)1;
					}

				case WM_CTLCOLORSTATIC:
				case WM_CTLCOLORBTN:
					if (whiteBackground)
					{
						MessageReflection.ReflectMessages(Handle, message, wParam, lParam, ref result);
						return Win32.GetSysColorBrush(5 /* COLOR_WINDOW */);
					}
					break;

				case WM_COMMAND:
				case WM_INITMENU:
				case WM_INITMENUPOPUP:
				case WM_UNINITMENUPOPUP:
				case WM_EXITMENULOOP:
					if (Menu.ProcessMenuMessage(message, wParam, lParam, Window))
						return IntPtr.Zero;
					break;

				case WM_DPICHANGED_AFTERPARENT:
					foreach (var v in Descendants(true, true))
						v.NotifyScaleChanged();
					InvalidateLayout();
					break;
			}
			if (MessageReflection.ReflectMessages(Handle, message, wParam, lParam, ref result))
				return result;
			return base.WndProc(message, wParam, lParam);
		}

		void FocusFirstControl()
		{
			if (lastFocus != IntPtr.Zero && WindowNative.IsWindow(lastFocus) && Win32.IsChild(Handle, lastFocus))
			{
				Win32.SetFocus(lastFocus);
				return;
			}
			var first = GetNextDlgTabItem(Handle, IntPtr.Zero, false);
			if (first != IntPtr.Zero)
				Win32.SetFocus(first);
		}

		[DllImport("user32.dll")]
		static extern IntPtr GetNextDlgTabItem(IntPtr hDlg, IntPtr hCtl, bool bPrevious);

		#region IWindowClient

		void IWindowClient.AttachWindow(Window w)
		{
			window = w;
			DpiContext.SetParent(Handle, w.Handle);
			foreach (var v in Descendants(true, true))
				v.NotifyScaleChanged();
			PerformLayout();
		}

		void IWindowClient.DetachWindow()
		{
			window = null;
			Park();
		}

		Size IWindowClient.GetClientMinSize()
		{
			if (_contentView == null)
				return Size.Empty;
			return _contentView.Measure(double.MaxValue, double.MaxValue) * SystemMetrics.FormsScale;
		}

		void IWindowClient.WindowWillShow()
		{
			PerformLayout();
		}

		void IWindowClient.WindowWillHide()
		{
			var f = Win32.GetFocus();
			if (f != IntPtr.Zero && Win32.IsChild(Handle, f))
				lastFocus = f;
		}

		void IWindowClient.FocusClient()
		{
			FocusFirstControl();
		}

		object IWindowClient.GetContentObject()
		{
			return _contentView;
		}

		#endregion
	}
}
