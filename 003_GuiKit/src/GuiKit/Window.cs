using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using GuiKit.Internal;
using GuiKit.WinInterop;

namespace GuiKit
{
	/// <summary>
	/// A top-level window. It owns one HWND (of the shared GenericWindow class, subclassed through
	/// NativeWindow) and one client, the child window that fills its client area and shows the
	/// Content. Sizes are in window units: native pixels divided by WindowScale.
	/// </summary>
	[ComVisible(false)]
	public class Window : IDisposable
	{
		protected const uint WS_POPUP = 0x80000000;
		protected const uint WS_CLIPCHILDREN = 0x02000000;
		protected const uint WS_CAPTION = 0x00C00000;
		protected const uint WS_SYSMENU = 0x00080000;
		protected const uint WS_THICKFRAME = 0x00040000;
		protected const uint WS_MINIMIZEBOX = 0x00020000;
		protected const uint WS_MAXIMIZEBOX = 0x00010000;
		protected const uint WS_DISABLED = 0x08000000;
		protected const uint WS_EX_TOPMOST = 0x00000008;
		protected const uint WS_EX_TRANSPARENT = 0x00000020;
		protected const uint WS_EX_TOOLWINDOW = 0x00000080;
		protected const uint WS_EX_CONTROLPARENT = 0x00010000;
		protected const uint WS_EX_LAYERED = 0x00080000;
		protected const uint WS_EX_NOACTIVATE = 0x08000000;

		const uint WM_DESTROY = 0x0002;
		const uint WM_SIZE = 0x0005;
		const uint WM_ACTIVATE = 0x0006;
		const uint WM_SETFOCUS = 0x0007;
		const uint WM_CLOSE = 0x0010;
		const uint WM_ERASEBKGND = 0x0014;
		const uint WM_CANCELMODE = 0x001F;
		const uint WM_GETMINMAXINFO = 0x0024;
		const uint WM_NCHITTEST = 0x0084;
		const uint WM_KEYDOWN = 0x0100;
		const uint WM_SYSKEYDOWN = 0x0104;
		const uint WM_COMMAND = 0x0111;
		const uint WM_MOUSEWHEEL = 0x020A;
		const uint WM_MOUSEHWHEEL = 0x020E;
		const uint WM_INITMENU = 0x0116;
		const uint WM_INITMENUPOPUP = 0x0117;
		const uint WM_EXITMENULOOP = 0x0212;
		const uint WM_UNINITMENUPOPUP = 0x0125;
		const uint WM_DPICHANGED = 0x02E0;
		const int HTTRANSPARENT = -1;
		const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
		const int GWL_STYLE = -16;
		const int GWL_EXSTYLE = -20;

		static readonly List<Window> s_windows = new List<Window>();
		static readonly Stack<List<IntPtr>> s_disabledWindows = new Stack<List<IntPtr>>();
		static int s_modalDepth;

		readonly WindowHandle m_native;
		IWindowClient m_client;
		bool m_clientFromContent;
		IWindowContentObject m_content;
		Window m_owner;
		Menu m_menu;
		IntPtr m_lastFocus;
		bool m_resizeable = true;
		bool m_canMinimize = true;
		bool m_canMaximize = true;
		bool m_hasCloseButton = true;
		bool m_clickThrough;
		bool m_topMost;
		bool m_loaded;
		bool m_hasBeenShown;
		bool m_sizeSet;
		bool m_positionSet;
		bool m_disposed;
		WindowState? m_pendingState;
		Size m_minimumSize = Size.Empty;

		public Window()
		{
			UIThread.Init();
			m_native = new WindowHandle(this);
			m_native.Create(IntPtr.Zero, GenericWindow.ClassName, GetCreateStyle(), GetCreateExStyle());
			// The menu belongs to its Menu object and the embedded children to their own owners,
			// so destroying this window must not destroy them.
			if (m_native.SubClass != null)
			{
				m_native.SubClass.DontDestroyMenu = true;
				m_native.SubClass.DontDestroyChildWindows = true;
			}
			s_windows.Add(this);
			if (Application.Name != null)
				m_native.Text = Application.Name;
		}

		/// <summary>
		/// The style the window is created with; UpdateStyle keeps it in step with the properties.
		/// </summary>
		protected virtual uint GetCreateStyle()
		{
			return ComputeStyle(WS_CAPTION | WS_CLIPCHILDREN);
		}

		protected virtual uint GetCreateExStyle()
		{
			return WS_EX_CONTROLPARENT;
		}

		uint ComputeStyle(uint style)
		{
			const uint managed = WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX;
			style &= ~managed;
			if ((style & WS_CAPTION) == WS_CAPTION)
			{
				if (m_hasCloseButton || m_canMinimize || (m_canMaximize && m_resizeable))
					style |= WS_SYSMENU;
				if (m_canMinimize)
					style |= WS_MINIMIZEBOX;
				if (m_canMaximize && m_resizeable)
					style |= WS_MAXIMIZEBOX;
			}
			if (m_resizeable)
				style |= WS_THICKFRAME;
			return style;
		}

		void UpdateStyle()
		{
			if (Handle == IntPtr.Zero)
				return;
			m_native.Style = ComputeStyle(m_native.Style);
			Win32.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
		}

		void SetExStyleBit(uint bit, bool on)
		{
			var ex = m_native.ExStyle;
			m_native.ExStyle = on ? (ex | bit) : (ex & ~bit);
		}

		#region Lookup

		public IntPtr Handle
		{
			get { return m_native.Handle; }
		}

		/// <summary>
		/// Every live window, oldest first.
		/// </summary>
		public static IEnumerable<Window> AllWindows
		{
			get { return s_windows.ToList(); }
		}

		/// <summary>
		/// The window that owns the handle, walking up from a child window if needed.
		/// </summary>
		public static Window FromHandle(IntPtr hWnd)
		{
			while (hWnd != IntPtr.Zero)
			{
				foreach (var w in s_windows)
				{
					if (w.Handle == hWnd)
						return w;
				}
				// Only child windows are followed up; a top-level window's parent is its owner.
				if ((Win32.GetWindowLong(hWnd, GWL_STYLE) & 0x40000000 /* WS_CHILD */) == 0)
					break;
				hWnd = Win32.GetParent(hWnd);
			}
			return null;
		}

		public static Window Active
		{
			get { return FromHandle(Win32.GetActiveWindow()); }
		}

		#endregion

		#region Properties

		public string Title
		{
			get { return m_native.Text; }
			set { m_native.Text = value ?? string.Empty; }
		}

		/// <summary>
		/// The owner stays below this window and is what a modal dialog disables.
		/// </summary>
		public Window Owner
		{
			get { return m_owner; }
			set
			{
				if (value == this)
					return;
				m_owner = value;
				Win32.SetWindowLongPtr(Handle, WindowNative.GWLP_HWNDPARENT, value == null ? IntPtr.Zero : value.Handle);
			}
		}

		public bool Resizeable
		{
			get { return m_resizeable; }
			set { m_resizeable = value; UpdateStyle(); }
		}

		public bool CanMinimize
		{
			get { return m_canMinimize; }
			set { m_canMinimize = value; UpdateStyle(); }
		}

		public bool CanMaximize
		{
			get { return m_canMaximize; }
			set { m_canMaximize = value; UpdateStyle(); }
		}

		public bool HasCloseButton
		{
			get { return m_hasCloseButton; }
			set { m_hasCloseButton = value; UpdateStyle(); }
		}

		/// <summary>
		/// A click-through window lets the mouse fall through to whatever lies below it.
		/// </summary>
		public bool ClickThrough
		{
			get { return m_clickThrough; }
			set
			{
				m_clickThrough = value;
				SetExStyleBit(WS_EX_TRANSPARENT, value);
			}
		}

		public bool TopMost
		{
			get { return m_topMost; }
			set
			{
				m_topMost = value;
				Win32.SetWindowPos(Handle, value ? (IntPtr)(-1) : (IntPtr)(-2), 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
			}
		}

		public bool Visible
		{
			get { return Handle != IntPtr.Zero && WindowNative.IsWindowVisible(Handle); }
			set
			{
				if (value)
					Show();
				else
					Hide();
			}
		}

		public bool IsVisible
		{
			get { return Visible; }
		}

		public bool Enabled
		{
			get { return WindowNative.IsWindowEnabled(Handle); }
			set { Win32.EnableWindow(Handle, value); }
		}

		public bool IsActive
		{
			get { return Handle != IntPtr.Zero && Win32.GetActiveWindow() == Handle; }
		}

		public bool IsDisposed
		{
			get { return m_disposed; }
		}

		/// <summary>
		/// Device pixels per window unit.
		/// </summary>
		public double WindowScale
		{
			get { return Handle == IntPtr.Zero ? 1.0 : DpiContext.ScaleForWindow(Handle); }
		}

		public Monitor ClosestMonitor
		{
			get { return Monitor.FromWindow(Handle); }
		}

		/// <summary>
		/// The menu bar. The menu is not destroyed with the window.
		/// </summary>
		public Menu Menu
		{
			get { return m_menu; }
			set
			{
				m_menu = value;
				Win32.SetMenu(Handle, value == null ? IntPtr.Zero : value.GetMenuBarHandle());
				WindowNative.DrawMenuBar(Handle);
			}
		}

		/// <summary>
		/// The object shown in the window. Setting it replaces the client with the one the content
		/// makes.
		/// </summary>
		public IWindowContentObject Content
		{
			get { return m_content; }
			set
			{
				if (m_content == value)
					return;
				m_content = value;
				SetClient(value == null ? null : value.CreateWindowClient(), true);
			}
		}

		public IWindowClient Client
		{
			get { return m_client; }
			set
			{
				if (m_client == value)
					return;
				m_content = null;
				SetClient(value, false);
			}
		}

		void SetClient(IWindowClient client, bool fromContent)
		{
			var old = m_client;
			if (old != null)
			{
				old.DetachWindow();
				if (m_clientFromContent)
					old.Dispose();
			}
			m_client = client;
			m_clientFromContent = fromContent;
			if (client != null)
			{
				client.AttachWindow(this);
				LayoutClient();
				if (IsActive)
					client.FocusClient();
			}
		}

		#endregion

		#region Geometry

		/// <summary>
		/// The outer frame in native screen pixels.
		/// </summary>
		public Rectangle FrameNative
		{
			get
			{
				Win32.RECT r;
				Win32.GetWindowRect(Handle, out r);
				return new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
			}
			set
			{
				m_sizeSet = m_positionSet = true;
				Win32.SetWindowPos(Handle, IntPtr.Zero, (int)Math.Round(value.Left), (int)Math.Round(value.Top),
					(int)Math.Round(value.Width), (int)Math.Round(value.Height), SWP_NOZORDER | SWP_NOACTIVATE);
			}
		}

		/// <summary>
		/// The outer frame in system-scale units (native pixels / SystemMetrics.SystemScale).
		/// </summary>
		public Rectangle FrameNormalized
		{
			get
			{
				var f = FrameNative;
				double s = SystemMetrics.SystemScale;
				return new Rectangle(f.Left / s, f.Top / s, f.Width / s, f.Height / s);
			}
			set
			{
				double s = SystemMetrics.SystemScale;
				FrameNative = new Rectangle(value.Left * s, value.Top * s, value.Width * s, value.Height * s);
			}
		}

		/// <summary>
		/// The client area size in window units.
		/// </summary>
		public Size ClientSize
		{
			get
			{
				Win32.RECT r;
				Win32.GetClientRect(Handle, out r);
				double s = WindowScale;
				return new Size((r.Right - r.Left) / s, (r.Bottom - r.Top) / s);
			}
			set
			{
				m_sizeSet = true;
				SetClientSizeInternal(value);
			}
		}

		void SetClientSizeInternal(Size size)
		{
			double s = WindowScale;
			var frame = m_native.FrameSizeForClientSize(new Win32.SIZE((int)Math.Ceiling(size.Width * s), (int)Math.Ceiling(size.Height * s)));
			Win32.SetWindowPos(Handle, IntPtr.Zero, 0, 0, frame.Width, frame.Height, SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE);
		}

		/// <summary>
		/// The smallest client size the user can drag the window to, in window units.
		/// </summary>
		public Size MinimumSize
		{
			get { return m_minimumSize; }
			set { m_minimumSize = value; }
		}

		public WindowState WindowState
		{
			get
			{
				if (m_pendingState.HasValue && !Visible)
					return m_pendingState.Value;
				if (WindowNative.IsIconic(Handle))
					return WindowState.Minimized;
				if (WindowNative.IsZoomed(Handle))
					return WindowState.Maximized;
				return WindowState.Normal;
			}
			set
			{
				if (!Visible)
				{
					m_pendingState = value;
					return;
				}
				WindowNative.ShowWindow(Handle, value == WindowState.Minimized ? WindowNative.SW_MINIMIZE
					: value == WindowState.Maximized ? WindowNative.SW_SHOWMAXIMIZED : WindowNative.SW_RESTORE);
			}
		}

		/// <summary>
		/// The restored frame and state as text ("left,top,right,bottom,state" in native pixels),
		/// for saving and restoring window positions. Text that does not parse is ignored.
		/// </summary>
		public string Placement
		{
			get
			{
				var wp = new WindowNative.WINDOWPLACEMENT();
				wp.length = Marshal.SizeOf(typeof(WindowNative.WINDOWPLACEMENT));
				if (!WindowNative.GetWindowPlacement(Handle, ref wp))
					return null;
				var state = wp.showCmd == WindowNative.SW_SHOWMAXIMIZED ? WindowState.Maximized : WindowState.Normal;
				return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4}", wp.left, wp.top, wp.right, wp.bottom, (int)state);
			}
			set
			{
				if (string.IsNullOrEmpty(value))
					return;
				var parts = value.Split(',');
				if (parts.Length < 4)
					return;
				var n = new int[5];
				for (int i = 0; i < parts.Length && i < 5; i++)
				{
					if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out n[i]))
						return;
				}
				if (n[2] <= n[0] || n[3] <= n[1])
					return;
				var wp = new WindowNative.WINDOWPLACEMENT();
				wp.length = Marshal.SizeOf(typeof(WindowNative.WINDOWPLACEMENT));
				WindowNative.GetWindowPlacement(Handle, ref wp);
				wp.left = n[0];
				wp.top = n[1];
				wp.right = n[2];
				wp.bottom = n[3];
				bool visible = Visible;
				var state = (WindowState)n[4] == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
				wp.showCmd = !visible ? WindowNative.SW_HIDE : state == WindowState.Maximized ? WindowNative.SW_SHOWMAXIMIZED : WindowNative.SW_SHOWNORMAL;
				WindowNative.SetWindowPlacement(Handle, ref wp);
				if (!visible)
					m_pendingState = state;
				m_sizeSet = m_positionSet = true;
			}
		}

		/// <summary>
		/// Converts a point from window units in the client area to native screen pixels.
		/// </summary>
		public Vector ClientToScreenNative(Vector pt)
		{
			double s = WindowScale;
			var p = new Win32.POINT((int)Math.Round(pt.X * s), (int)Math.Round(pt.Y * s));
			Win32.ClientToScreen(Handle, ref p);
			return new Vector(p.X, p.Y);
		}

		public Vector ScreenNativeToClient(Vector pt)
		{
			var p = new Win32.POINT((int)Math.Round(pt.X), (int)Math.Round(pt.Y));
			Win32.ScreenToClient(Handle, ref p);
			double s = WindowScale;
			return new Vector(p.X / s, p.Y / s);
		}

		/// <summary>
		/// Places the window over the middle of its owner, or of the monitor when it has no visible
		/// owner, keeping it inside the monitor's work area.
		/// </summary>
		public void CenterOnOwner()
		{
			var frame = FrameNative;
			Rectangle area;
			Monitor monitor;
			if (m_owner != null && m_owner.Visible && m_owner.WindowState != WindowState.Minimized)
			{
				area = m_owner.FrameNative;
				monitor = m_owner.ClosestMonitor;
			}
			else
			{
				monitor = Monitor.FromNativePoint(Cursor.NativePosition);
				area = monitor != null ? monitor.NativeWorkBounds : new Rectangle(0, 0, 1024, 768);
			}
			double x = area.Left + (area.Width - frame.Width) / 2;
			double y = area.Top + (area.Height - frame.Height) / 2;
			if (monitor != null)
			{
				var work = monitor.NativeWorkBounds;
				x = Math.Max(work.Left, Math.Min(x, work.Right - frame.Width));
				y = Math.Max(work.Top, Math.Min(y, work.Bottom - frame.Height));
			}
			Win32.SetWindowPos(Handle, IntPtr.Zero, (int)Math.Round(x), (int)Math.Round(y), 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
		}

		/// <summary>
		/// Sizes and places the window before it is shown: on the first show, and on every show when
		/// impl_ShouldRepositionOnShow says so. Frames set explicitly are kept.
		/// </summary>
		protected virtual void InitializeSize()
		{
			if (!m_sizeSet && !m_hasBeenShown)
			{
				var size = m_client == null ? Size.Empty : m_client.GetClientMinSize();
				double w = size.Width, h = size.Height;
				if (!(w > 0) || w > 10000)
					w = 400;
				if (!(h > 0) || h > 10000)
					h = 300;
				w = Math.Max(w, m_minimumSize.Width);
				h = Math.Max(h, m_minimumSize.Height);
				SetClientSizeInternal(new Size(w, h));
			}
			if (!m_positionSet)
				CenterOnOwner();
		}

		protected virtual bool impl_ShouldRepositionOnShow()
		{
			return false;
		}

		void LayoutClient()
		{
			if (m_client == null || m_client.Handle == IntPtr.Zero)
				return;
			Win32.RECT r;
			Win32.GetClientRect(Handle, out r);
			Win32.SetWindowPos(m_client.Handle, IntPtr.Zero, 0, 0, r.Right - r.Left, r.Bottom - r.Top, SWP_NOZORDER | SWP_NOACTIVATE);
		}

		#endregion

		#region Showing, hiding and closing

		public void Show()
		{
			ShowCore(true);
		}

		/// <summary>
		/// Shows the window without taking the activation from the active window.
		/// </summary>
		public void ShowNoActivate()
		{
			ShowCore(false);
		}

		protected virtual bool ActivateOnShow
		{
			get { return true; }
		}

		void ShowCore(bool activate)
		{
			activate &= ActivateOnShow;
			if (!m_loaded)
			{
				m_loaded = true;
				OnDidLoad();
			}
			if (!m_hasBeenShown || impl_ShouldRepositionOnShow())
				InitializeSize();
			if (Visible)
			{
				if (activate)
					Activate();
				return;
			}

			OnWillAppear();
			if (m_client != null)
				m_client.WindowWillShow();

			int cmd = activate ? WindowNative.SW_SHOW : WindowNative.SW_SHOWNA;
			// The main window opens the way the shell asked (e.g. a minimized shortcut).
			if (!m_hasBeenShown && !m_pendingState.HasValue && this == Application.MainWindow)
				m_pendingState = Application.ShellRequestedWindowsState;
			if (m_pendingState.HasValue)
			{
				if (m_pendingState.Value == WindowState.Maximized)
					cmd = WindowNative.SW_SHOWMAXIMIZED;
				else if (m_pendingState.Value == WindowState.Minimized)
					cmd = WindowNative.SW_SHOWMINIMIZED;
				m_pendingState = null;
			}
			WindowNative.ShowWindow(Handle, cmd);
			m_hasBeenShown = true;
			LayoutClient();
			if (activate && m_client != null)
				m_client.FocusClient();
			OnDidAppear();
		}

		public void Hide()
		{
			if (!Visible)
				return;
			OnWillDisappear();
			if (m_client != null)
				m_client.WindowWillHide();
			bool wasActive = IsActive;
			WindowNative.ShowWindow(Handle, WindowNative.SW_HIDE);
			// Activation goes back to the owner rather than to whatever window Windows picks.
			if (wasActive && m_owner != null && m_owner.Visible)
				m_owner.Activate();
			OnDidDisappear();
		}

		public void Activate()
		{
			if (WindowNative.IsIconic(Handle))
				WindowNative.ShowWindow(Handle, WindowNative.SW_RESTORE);
			WindowNative.SetForegroundWindow(Handle);
			WindowNative.SetActiveWindow(Handle);
		}

		/// <summary>
		/// Repaints the window and its client now.
		/// </summary>
		public void Redraw()
		{
			WindowNative.RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, WindowNative.RDW_INVALIDATE | WindowNative.RDW_ALLCHILDREN);
		}

		public void Update()
		{
			WindowNative.UpdateWindow(Handle);
			if (m_client != null)
				WindowNative.UpdateWindow(m_client.Handle);
		}

		/// <summary>
		/// Raised by CanClose; setting Cancel keeps the window open.
		/// </summary>
		public event EventHandler<CancelEventArgs> Closing;

		public virtual bool CanClose()
		{
			var handler = Closing;
			if (handler != null)
			{
				var e = new CancelEventArgs();
				handler(this, e);
				if (e.Cancel)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Closes the window if CanClose agrees. Closing the main window closes the application.
		/// </summary>
		public virtual void Close()
		{
			if (!CanClose())
				return;
			if (this == Application.MainWindow)
			{
				Application.Close();
				return;
			}
			Hide();
		}

		/// <summary>
		/// Called for the close button (WM_CLOSE).
		/// </summary>
		public virtual void OnClose()
		{
			Close();
		}

		/// <summary>
		/// Called when the user confirms the window (the default button or Enter).
		/// </summary>
		public virtual void OnOK()
		{
			Close();
		}

		public virtual bool IsModal
		{
			get { return false; }
		}

		#endregion

		#region Overridables

		public virtual void OnDidLoad()
		{
		}

		/// <summary>
		/// Runs the commands of the window's menus; null when the window has none.
		/// </summary>
		public virtual ICommandTarget GetCommandTarget()
		{
			return null;
		}

		protected virtual void OnWillAppear()
		{
		}

		protected virtual void OnDidAppear()
		{
		}

		protected virtual void OnWillDisappear()
		{
		}

		protected virtual void OnDidDisappear()
		{
		}

		protected virtual void OnActivate()
		{
		}

		protected virtual void OnDeactivate()
		{
		}

		protected virtual void OnSizeChanged()
		{
		}

		/// <summary>
		/// Sees key presses before the focused control; returning true swallows them.
		/// </summary>
		protected virtual bool OnPreviewKeyEvent(Key key)
		{
			return false;
		}

		/// <summary>
		/// Asked for key presses the window did not take in OnPreviewKeyEvent: true lets
		/// ShortcutHandler run them as keyboard shortcuts.
		/// </summary>
		protected virtual bool OnUnhandledPreviewKeyEvent(Key key)
		{
			return true;
		}

		/// <summary>
		/// Sees wheel turns (in notches) over the window before its client; true swallows them.
		/// </summary>
		protected virtual bool OnPreviewMouseWheel(Vector scrollAmount)
		{
			return false;
		}

		/// <summary>
		/// Runs a key press as a keyboard shortcut (set by the application); true when it did.
		/// </summary>
		public static Func<Window, Key, bool> ShortcutHandler;

		/// <summary>
		/// This window's own keyboard shortcuts (null: none), for ShortcutHandler to run.
		/// </summary>
		public ShortcutKeys ShortcutKeys { get; set; }

		/// <summary>
		/// Sees keyboard input for any window of the application before the target window does.
		/// </summary>
		public virtual bool PreTranslateGlobalMessage(ref Win32.MSG msg, Key key)
		{
			return false;
		}

		protected internal virtual bool PreTranslateMessage(ref Win32.MSG msg, Key key)
		{
			if (msg.message == WM_MOUSEWHEEL || msg.message == WM_MOUSEHWHEEL)
			{
				double notches = WindowNative.HiWord(msg.wParam) / 120.0;
				return OnPreviewMouseWheel(msg.message == WM_MOUSEWHEEL ? new Vector(0, notches) : new Vector(-notches, 0));
			}
			if (key == null || (msg.message != WM_KEYDOWN && msg.message != WM_SYSKEYDOWN))
				return false;
			if (OnPreviewKeyEvent(key))
				return true;
			if (ShortcutHandler != null && OnUnhandledPreviewKeyEvent(key))
				return ShortcutHandler(this, key);
			return false;
		}

		/// <summary>
		/// Whether DisableTopLevelWindows, run for this window, disables its owner too.
		/// </summary>
		protected internal virtual bool ShouldDisableOwner()
		{
			return true;
		}

		protected IntPtr DefWndProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
		{
			return m_native.BaseWndProc(message, wParam, lParam);
		}

		protected internal virtual IntPtr WndProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
		{
			switch (message)
			{
				case WM_SIZE:
					LayoutClient();
					if (wParam != (IntPtr)1)
						OnSizeChanged();
					break;

				case WM_GETMINMAXINFO:
					if (m_minimumSize.Width > 0 || m_minimumSize.Height > 0)
					{
						double s = WindowScale;
						var frame = m_native.FrameSizeForClientSize(new Win32.SIZE((int)Math.Ceiling(m_minimumSize.Width * s), (int)Math.Ceiling(m_minimumSize.Height * s)));
						// MINMAXINFO.ptMinTrackSize sits after three POINTs.
						Marshal.WriteInt32(lParam, 24, frame.Width);
						Marshal.WriteInt32(lParam, 28, frame.Height);
						return IntPtr.Zero;
					}
					break;

				case WM_CLOSE:
					OnClose();
					return IntPtr.Zero;

				case WM_ACTIVATE:
					if (WindowNative.LoWord(wParam) != 0)
					{
						OnActivate();
						// Focus goes back to the control that had it, or to the client.
						if (m_lastFocus != IntPtr.Zero && WindowNative.IsWindow(m_lastFocus) && Win32.IsChild(Handle, m_lastFocus))
							Win32.SetFocus(m_lastFocus);
						else if (m_client != null)
							m_client.FocusClient();
						return IntPtr.Zero;
					}
					else
					{
						var focus = Win32.GetFocus();
						if (focus != IntPtr.Zero && Win32.IsChild(Handle, focus))
							m_lastFocus = focus;
						OnDeactivate();
					}
					break;

				case WM_SETFOCUS:
					if (m_client != null)
					{
						m_client.FocusClient();
						return IntPtr.Zero;
					}
					break;

				case WM_ERASEBKGND:
					{
						Win32.RECT r;
						Win32.GetClientRect(Handle, out r);
						Win32.FillRect(wParam, ref r, Win32.GetSysColorBrush(15 /* COLOR_BTNFACE */));
						return (IntPtr)1;
					}

				case WM_NCHITTEST:
					if (m_clickThrough)
						return (IntPtr)HTTRANSPARENT;
					break;

				case WM_COMMAND:
				case WM_INITMENU:
				case WM_INITMENUPOPUP:
				case WM_UNINITMENUPOPUP:
				case WM_EXITMENULOOP:
					if (Menu.ProcessMenuMessage(message, wParam, lParam, this))
						return IntPtr.Zero;
					// Enter in a dialog: IsDialogMessage sends IDOK without a control handle.
					if (message == WM_COMMAND && lParam == IntPtr.Zero && (WindowNative.LoWord(wParam) & 0xFFFF) == 1)
					{
						var form = m_client as Forms.Form;
						if (form != null)
							form.PerformDefault();
						else
							OnOK();
						return IntPtr.Zero;
					}
					break;

				case WM_DPICHANGED:
					{
						var r = Marshal.PtrToStructure<Win32.RECT>(lParam);
						Win32.SetWindowPos(Handle, IntPtr.Zero, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, SWP_NOZORDER | SWP_NOACTIVATE);
						return IntPtr.Zero;
					}

				case WM_DESTROY:
					s_windows.Remove(this);
					break;
			}
			return DefWndProc(hWnd, message, wParam, lParam);
		}

		#endregion

		#region Modal support

		public static bool IsInModal
		{
			get { return s_modalDepth > 0; }
		}

		/// <summary>
		/// Marks a modal section (a modal dialog or a native common dialog) for its lifetime: open
		/// popups are closed and any mouse capture is cancelled first.
		/// </summary>
		public static IDisposable EnterModal(Window owner)
		{
			if (PopupWindow.Current != null)
				PopupWindow.Current.EndTrack(0);
			var capture = Win32.GetCapture();
			if (capture != IntPtr.Zero)
				Win32.SendMessage(capture, WM_CANCELMODE, IntPtr.Zero, IntPtr.Zero);
			s_modalDepth++;
			return new ModalScope(owner);
		}

		sealed class ModalScope : IDisposable
		{
			Window owner;
			bool done;

			public ModalScope(Window owner)
			{
				this.owner = owner;
			}

			public void Dispose()
			{
				if (done)
					return;
				done = true;
				s_modalDepth--;
				if (owner != null && !owner.IsDisposed && owner.Visible && Active == null)
					owner.Activate();
			}
		}

		/// <summary>
		/// Disables every enabled, visible window except the given one, the windows it owns, and
		/// its owner when it handles the owner itself. Calls nest with EnableTopLevelWindows.
		/// </summary>
		public static void DisableTopLevelWindows(Window except)
		{
			var disabled = new List<IntPtr>();
			foreach (var w in s_windows.ToList())
			{
				if (w == except || w.Handle == IntPtr.Zero)
					continue;
				if (except != null && w.IsOwnedBy(except))
					continue;
				if (except != null && w == except.Owner && !except.ShouldDisableOwner())
					continue;
				if (!w.Visible || !w.Enabled)
					continue;
				Win32.EnableWindow(w.Handle, false);
				disabled.Add(w.Handle);
			}
			s_disabledWindows.Push(disabled);
		}

		/// <summary>
		/// Enables again the windows the matching DisableTopLevelWindows call disabled.
		/// </summary>
		public static void EnableTopLevelWindows()
		{
			if (s_disabledWindows.Count == 0)
				return;
			foreach (var h in s_disabledWindows.Pop())
			{
				if (WindowNative.IsWindow(h))
					Win32.EnableWindow(h, true);
			}
		}

		bool IsOwnedBy(Window w)
		{
			for (var o = m_owner; o != null; o = o.m_owner)
			{
				if (o == w)
					return true;
			}
			return false;
		}

		#endregion

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (m_disposed)
				return;
			m_disposed = true;
			if (disposing)
			{
				if (Visible)
					Hide();
				if (m_client != null)
				{
					m_client.DetachWindow();
					m_client.Dispose();
					m_client = null;
				}
				s_windows.Remove(this);
				if (Application.MainWindow == this)
					Application.Quit();
			}
			m_native.Dispose();
		}

		/// <summary>
		/// The subclassed HWND; messages go to the owning Window's WndProc.
		/// </summary>
		sealed class WindowHandle : NativeWindow
		{
			readonly Window owner;

			public WindowHandle(Window owner)
			{
				this.owner = owner;
			}

			public override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
			{
				return owner.WndProc(Handle, message, wParam, lParam);
			}

			public IntPtr BaseWndProc(uint message, IntPtr wParam, IntPtr lParam)
			{
				return base.WndProc(message, wParam, lParam);
			}
		}
	}
}
