/*
 * Wraps one child HWND and routes its window messages, through ClientWindow.WndProc, into the
 * virtual WndProc, which turns them into the overridable On* callbacks in client units and passes
 * the rest to the default procedure. The client takes ownership of its Renderer and disposes the
 * one it replaces. Attaching to a Window re-parents the HWND into it and enables OLE drop
 * registration, and detaching sends it back to the parking station. Mouse button state, capture
 * and leave tracking are kept in fields shared by the message cases and the
 * ButtonDown/ButtonUp/CancelMouse helpers.
 */
using System;
using GuiKit.DataTransfer;
using GuiKit.Internal;
using GuiKit.WinInterop;

namespace GuiKit.Generic
{
	/// <summary>
	/// A window client backed by its own child HWND. It turns Win32 input into pointer, wheel, key
	/// and focus callbacks in client units (native pixels / WindowScale), hands painting to its
	/// Renderer and is the OLE drop target of its window. Until a window attaches it, the HWND
	/// waits in the parking station.
	/// </summary>
	public class GenericClient : IWindowClient, IDisposable, Win32.IDropTarget
	{
		/// <summary>
		/// Styles of the child HWND: visible, clipping its own children and siblings, and reachable
		/// by Tab.
		/// </summary>
		const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000, WS_CLIPSIBLINGS = 0x04000000, WS_TABSTOP = 0x00010000;

		const uint WM_DESTROY = 0x0002, WM_SIZE = 0x0005, WM_SETFOCUS = 0x0007, WM_KILLFOCUS = 0x0008, WM_PAINT = 0x000F, WM_ERASEBKGND = 0x0014;
		const uint WM_CANCELMODE = 0x001F, WM_SETCURSOR = 0x0020, WM_MOUSEACTIVATE = 0x0021, WM_CONTEXTMENU = 0x007B, WM_NCHITTEST = 0x0084, WM_GETDLGCODE = 0x0087;
		const uint WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_CHAR = 0x0102, WM_SYSKEYDOWN = 0x0104, WM_SYSKEYUP = 0x0105, WM_SYSCHAR = 0x0106;
		const uint WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203;
		const uint WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205, WM_RBUTTONDBLCLK = 0x0206, WM_MOUSEWHEEL = 0x020A, WM_MOUSEHWHEEL = 0x020E;
		const uint WM_CAPTURECHANGED = 0x0215, WM_MOUSELEAVE = 0x02A3, WM_DPICHANGED_AFTERPARENT = 0x02E3;
		const int HTCLIENT = 1, HTTRANSPARENT = -1, MA_NOACTIVATE = 3;
		/// <summary>
		/// Bit flags stored in m_buttons, one per held mouse button.
		/// </summary>
		const int ButtonPrimary = 1, ButtonAlt = 2;

		readonly ClientWindow m_native;
		Window m_window;
		ClientRenderer m_renderer;
		IDropHandler m_dropHandler;
		bool m_dropRegistered;
		/// <summary>
		/// True while a TrackMouseEvent request is armed; WM_MOUSELEAVE clears it so the next move
		/// arms it again.
		/// </summary>
		bool m_trackingLeave;
		/// <summary>
		/// Mask of held buttons; mouse capture is held while it is non-zero.
		/// </summary>
		int m_buttons;
		bool m_disposed;

		/// <summary>
		/// UIThread.Init runs before the HWND is created, and the window class comes from
		/// GenericWindow.
		/// </summary>
		public GenericClient()
		{
			UIThread.Init();
			m_native = new ClientWindow(this);
			m_native.Create(GenericWindow.ClassName, WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN | WS_CLIPSIBLINGS | WS_TABSTOP, 0);
		}

		#region Properties

		public IntPtr Handle
		{
			get { return m_native.Handle; }
		}

		/// <summary>
		/// The window this client is attached to, or null.
		/// </summary>
		public Window Window
		{
			get { return m_window; }
		}

		public ClientRenderer Renderer
		{
			get { return m_renderer; }
			// The old renderer is unlinked and disposed, so assigning a renderer hands it to this
			// client; assigning the same instance again does nothing.
			set
			{
				if (m_renderer == value)
					return;
				if (m_renderer != null)
				{
					m_renderer.Client = null;
					m_renderer.Dispose();
				}
				m_renderer = value;
				if (m_renderer != null)
					m_renderer.Client = this;
				Invalidate();
			}
		}

		/// <summary>
		/// Device pixels per client unit.
		/// </summary>
		public double WindowScale
		{
			// The attached window's scale wins; unattached, the scale comes from the HWND's own
			// DPI, or 1.0 when there is no handle.
			get
			{
				if (m_window != null)
					return m_window.WindowScale;
				return Handle == IntPtr.Zero ? 1.0 : DpiContext.ScaleForWindow(Handle);
			}
		}

		/// <summary>
		/// The client rectangle in device pixels, unscaled.
		/// </summary>
		internal (int Width, int Height) PixelSize
		{
			get
			{
				Win32.RECT r;
				Win32.GetClientRect(Handle, out r);
				return (r.Right - r.Left, r.Bottom - r.Top);
			}
		}

		/// <summary>
		/// The client area in client units.
		/// </summary>
		public Size Size
		{
			// For example 300 by 150 pixels at scale 1.5 gives 200 by 100 client units.
			get
			{
				var px = PixelSize;
				double s = WindowScale;
				return new Size(px.Width / s, px.Height / s);
			}
		}

		public bool HasFocus
		{
			get { return Handle != IntPtr.Zero && Win32.GetFocus() == Handle; }
		}

		/// <summary>
		/// Receives the drags over this client; the client registers as drop target while set.
		/// </summary>
		public IDropHandler DropHandler
		{
			get { return m_dropHandler; }
			// Registration follows at once, but only succeeds while a window is also attached.
			set
			{
				m_dropHandler = value;
				UpdateDropRegistration();
			}
		}

		#endregion

		#region Drawing

		public void Invalidate()
		{
			// Invalidates the whole client area without asking for a background erase.
			if (Handle != IntPtr.Zero)
				Win32.InvalidateRect(Handle, IntPtr.Zero, false);
		}

		/// <summary>
		/// Marks a rectangle (client units) for repainting, rounded out to whole pixels.
		/// </summary>
		public void InvalidateRect(Rectangle rect)
		{
			if (Handle == IntPtr.Zero)
				return;
			// For example Left 10.3 and Right 20.1 at scale 2 give pixels 20 (floor of 20.6) to 41
			// (ceiling of 40.2), so partial pixels are always covered.
			double s = WindowScale;
			var r = new Win32.RECT((int)Math.Floor(rect.Left * s), (int)Math.Floor(rect.Top * s), (int)Math.Ceiling(rect.Right * s), (int)Math.Ceiling(rect.Bottom * s));
			WindowNative.InvalidateRect(Handle, ref r, false);
		}

		public void Redraw()
		{
			Invalidate();
		}

		/// <summary>
		/// Paints any invalid part now.
		/// </summary>
		public void Update()
		{
			if (Handle != IntPtr.Zero)
				WindowNative.UpdateWindow(Handle);
		}

		/// <summary>
		/// Without a renderer every rectangle counts as dirty.
		/// </summary>
		public bool IsRectDirty(Rectangle rect)
		{
			return m_renderer == null || m_renderer.IsRectDirty(rect);
		}

		protected internal virtual void OnPrePaintCycle()
		{
		}

		protected internal virtual void OnPostPaintCycle()
		{
		}

		#endregion

		#region Coordinates

		/// <summary>
		/// Client units are scaled and rounded to whole pixels first; the result is in screen
		/// pixels, not client units.
		/// </summary>
		public Vector ToScreenNative(Vector point)
		{
			double s = WindowScale;
			var p = new Win32.POINT((int)Math.Round(point.X * s), (int)Math.Round(point.Y * s));
			Win32.ClientToScreen(Handle, ref p);
			return new Vector(p.X, p.Y);
		}

		/// <summary>
		/// The inverse of ToScreenNative: screen pixels are rounded, mapped to the client, then
		/// divided by the scale.
		/// </summary>
		public Vector FromScreenNative(Vector point)
		{
			var p = new Win32.POINT((int)Math.Round(point.X), (int)Math.Round(point.Y));
			Win32.ScreenToClient(Handle, ref p);
			double s = WindowScale;
			return new Vector(p.X / s, p.Y / s);
		}

		Vector PointFromLParam(IntPtr lParam)
		{
			double s = WindowScale;
			return new Vector(WindowNative.LoWord(lParam) / s, WindowNative.HiWord(lParam) / s);
		}

		#endregion

		#region IWindowClient

		/// <summary>
		/// A client belongs to at most one window, so any previous window is detached first; the
		/// drop registration needs m_window set, so it comes after the assignment.
		/// </summary>
		void IWindowClient.AttachWindow(Window window)
		{
			if (m_window == window)
				return;
			if (m_window != null)
				((IWindowClient)this).DetachWindow();
			m_window = window;
			DpiContext.SetParent(Handle, window.Handle);
			UpdateDropRegistration();
			OnAttachWindow();
		}

		/// <summary>
		/// OnDetachWindow runs while m_window is still set; the HWND is then moved under the
		/// parking station with its own DPI context active.
		/// </summary>
		void IWindowClient.DetachWindow()
		{
			if (m_window == null)
				return;
			OnDetachWindow();
			RevokeDrop();
			m_window = null;
			if (Handle != IntPtr.Zero)
			{
				using (DpiContext.ForWindow(Handle))
					Win32.SetParent(Handle, ParkedWindow.GetParkingStation().Handle);
			}
		}

		Size IWindowClient.GetClientMinSize()
		{
			return OnGetMinSize();
		}

		void IWindowClient.WindowWillShow()
		{
			OnWindowWillShow();
		}

		void IWindowClient.WindowWillHide()
		{
			OnWindowWillHide();
		}

		/// <summary>
		/// Popup windows never take keyboard focus from their owner.
		/// </summary>
		void IWindowClient.FocusClient()
		{
			if (Handle != IntPtr.Zero && !(m_window is PopupWindow))
				Win32.SetFocus(Handle);
		}

		/// <summary>
		/// The object the client shows (for example the root view).
		/// </summary>
		public virtual object GetContentObject()
		{
			return null;
		}

		#endregion

		#region Overridables

		protected virtual void OnAttachWindow()
		{
		}

		protected virtual void OnDetachWindow()
		{
		}

		protected virtual void OnWindowWillShow()
		{
		}

		protected virtual void OnWindowWillHide()
		{
		}

		protected virtual void OnSizeChanged()
		{
		}

		/// <summary>
		/// Called when the window moves to a monitor with another DPI.
		/// </summary>
		protected virtual void OnWindowDidChangeScale()
		{
			Invalidate();
		}

		protected virtual void OnScaleChanged()
		{
		}

		protected virtual Size OnGetMinSize()
		{
			return Size.Empty;
		}

		protected virtual void OnSetFocus()
		{
		}

		protected virtual void OnKillFocus()
		{
		}

		protected virtual void OnSetCursor(Vector point)
		{
			Cursor.Kind = CursorKind.Arrow;
		}

		protected virtual void OnKeyEvent(Key key)
		{
		}

		protected virtual void OnMouseLeave()
		{
		}

		protected virtual void OnPointerEvent(PointerEvent e, int pointerId, Vector pt)
		{
		}

		/// <summary>
		/// A context menu request: pt is null when it comes from the keyboard.
		/// </summary>
		protected virtual void OnContextMenu(PointerKind pointerKind, Vector? pt)
		{
		}

		protected virtual void OnCancelAllPointers()
		{
		}

		protected virtual void OnCancelPointer(int pointerId)
		{
		}

		/// <summary>
		/// A wheel turn at a point; one notch is 1.0, positive Y for away from the user and
		/// positive X for a tilt to the left.
		/// </summary>
		protected virtual void OnWheelEvent(Vector point, Vector wheel)
		{
		}

		#endregion

		#region Message handling

		protected IntPtr DefWndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			return m_native.BaseWndProc(message, wParam, lParam);
		}

		/// <summary>
		/// Cases that return skip the default procedure; cases that break fall through to
		/// DefWndProc at the end.
		/// </summary>
		protected virtual IntPtr WndProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
		{
			switch (message)
			{
				case WM_PAINT:
					// Without a renderer painting is left to the default procedure.
					if (m_renderer != null)
					{
						m_renderer.Paint(hWnd);
						return IntPtr.Zero;
					}
					break;

				case WM_ERASEBKGND:
					// Reporting the background as erased skips the default erase, since the
					// renderer paints every pixel.
					if (m_renderer != null)
						return (IntPtr)1;
					break;

				case WM_SIZE:
					// The renderer sees the new size before the subclass hook runs, and the whole
					// area is repainted afterwards.
					if (m_renderer != null)
						m_renderer.OnSizeChanged();
					OnSizeChanged();
					Invalidate();
					break;

				case WM_SETFOCUS:
					OnSetFocus();
					break;

				case WM_KILLFOCUS:
					OnKillFocus();
					break;

				case WM_SETCURSOR:
					// Only handled when the cursor is over this HWND's own client area; returning
					// 1 stops Windows from setting its own cursor.
					if (wParam == hWnd && WindowNative.LoWord(lParam) == HTCLIENT)
					{
						Win32.POINT p;
						Win32.GetCursorPos(out p);
						OnSetCursor(FromScreenNative(new Vector(p.X, p.Y)));
						return (IntPtr)1;
					}
					break;

				case WM_MOUSEACTIVATE:
					// Clicking a popup leaves activation with the window that had it.
					if (m_window is PopupWindow)
						return (IntPtr)MA_NOACTIVATE;
					break;

				case WM_NCHITTEST:
					// HTTRANSPARENT sends mouse input to the window underneath.
					if (m_window != null && m_window.ClickThrough)
						return (IntPtr)HTTRANSPARENT;
					break;

				case WM_GETDLGCODE:
					// DLGC_WANTARROWS | DLGC_WANTTAB | DLGC_WANTALLKEYS | DLGC_WANTCHARS
					return (IntPtr)0x87;

				case WM_MOUSEMOVE:
					// One request yields a single WM_MOUSELEAVE, so it is re-armed on the first
					// move after each leave.
					if (!m_trackingLeave)
					{
						var tme = new WindowNative.TRACKMOUSEEVENT();
						tme.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WindowNative.TRACKMOUSEEVENT));
						tme.dwFlags = WindowNative.TME_LEAVE;
						tme.hwndTrack = hWnd;
						m_trackingLeave = WindowNative.TrackMouseEvent(ref tme);
					}
					// A move with any button held is reported as Drag, otherwise as Over.
					OnPointerEvent(m_buttons != 0 ? PointerEvent.Drag : PointerEvent.Over, PointerId.Mouse, PointFromLParam(lParam));
					return IntPtr.Zero;

				// PrimaryDown..AltDouble follow the order of WM_LBUTTONDOWN..WM_RBUTTONDBLCLK.
				case WM_LBUTTONDOWN:
				case WM_LBUTTONDBLCLK:
				case WM_RBUTTONDOWN:
				case WM_RBUTTONDBLCLK:
					// The offset from WM_MOUSEMOVE (1, 3, 4 or 6) is cast straight to
					// PointerEvent; messages below WM_RBUTTONDOWN are the left button.
					ButtonDown(message < WM_RBUTTONDOWN ? ButtonPrimary : ButtonAlt, (PointerEvent)(message - WM_MOUSEMOVE), lParam);
					return IntPtr.Zero;

				case WM_LBUTTONUP:
					ButtonUp(ButtonPrimary, PointerEvent.PrimaryUp, lParam);
					return IntPtr.Zero;

				case WM_RBUTTONUP:
					ButtonUp(ButtonAlt, PointerEvent.AltUp, lParam);
					// DefWindowProc turns the right button release into WM_CONTEXTMENU.
					break;

				case WM_MOUSELEAVE:
					m_trackingLeave = false;
					OnMouseLeave();
					return IntPtr.Zero;

				case WM_MOUSEWHEEL:
				case WM_MOUSEHWHEEL:
					{
						// The position is in screen coordinates here.
						var pt = FromScreenNative(new Vector(WindowNative.LoWord(lParam), WindowNative.HiWord(lParam)));
						// One notch is 120 units, so a delta of 240 gives 2.0.
						double notches = WindowNative.HiWord(wParam) / 120.0;
						// The horizontal delta is negated to match the sign rule of OnWheelEvent.
						OnWheelEvent(pt, message == WM_MOUSEWHEEL ? new Vector(0, notches) : new Vector(-notches, 0));
						return IntPtr.Zero;
					}

				case WM_CONTEXTMENU:
					// An lParam of -1 marks a keyboard-initiated context menu, which has no point.
					if ((long)lParam == -1)
						OnContextMenu(PointerKind.None, null);
					else
						OnContextMenu(PointerKind.Mouse, FromScreenNative(new Vector(WindowNative.LoWord(lParam), WindowNative.HiWord(lParam))));
					return IntPtr.Zero;

				case WM_KEYDOWN:
				case WM_KEYUP:
				case WM_CHAR:
					{
						// Messages that give no key are swallowed as well, since this case returns
						// without the default procedure.
						var key = Keyboard.KeyFromMessage(message, wParam, lParam);
						if (key != null)
							OnKeyEvent(key);
						return IntPtr.Zero;
					}

				case WM_SYSKEYDOWN:
				case WM_SYSKEYUP:
				case WM_SYSCHAR:
					{
						// Passed on afterwards too, so Alt+F4 and menu keys keep working.
						var key = Keyboard.KeyFromMessage(message, wParam, lParam);
						if (key != null)
							OnKeyEvent(key);
						break;
					}

				case WM_CANCELMODE:
					// Windows asks to abandon modes such as capture, so held buttons are dropped
					// and reported as cancelled.
					CancelMouse();
					break;

				case WM_CAPTURECHANGED:
					// Another window took the capture while buttons were held, so the press can
					// never finish normally.
					if (m_buttons != 0 && lParam != hWnd)
						CancelMouse();
					break;

				case WM_DPICHANGED_AFTERPARENT:
					OnWindowDidChangeScale();
					break;

				case WM_DESTROY:
					// The drop registration is revoked while the HWND still exists.
					RevokeDrop();
					break;
			}
			return DefWndProc(message, wParam, lParam);
		}

		void ButtonDown(int button, PointerEvent e, IntPtr lParam)
		{
			// Focus moves before the event is raised, so handlers see this client focused; popups
			// keep focus away.
			if (!(m_window is PopupWindow) && Win32.GetFocus() != Handle)
				Win32.SetFocus(Handle);
			// Capture is taken on the first held button, so moves and the release arrive even
			// outside the client.
			if (m_buttons == 0)
				WindowNative.SetCapture(Handle);
			m_buttons |= button;
			OnPointerEvent(e, PointerId.Mouse, PointFromLParam(lParam));
		}

		void ButtonUp(int button, PointerEvent e, IntPtr lParam)
		{
			// A release for a button not recorded as down, such as a press that began elsewhere,
			// is ignored.
			if ((m_buttons & button) == 0)
				return;
			m_buttons &= ~button;
			OnPointerEvent(e, PointerId.Mouse, PointFromLParam(lParam));
			// Capture is released only after the last button and only if this HWND still holds it.
			if (m_buttons == 0 && Win32.GetCapture() == Handle)
				WindowNative.ReleaseCapture();
		}

		void CancelMouse()
		{
			if (m_buttons == 0)
				return;
			// The mask is cleared before the callback, so handlers see no held buttons.
			m_buttons = 0;
			if (Win32.GetCapture() == Handle)
				WindowNative.ReleaseCapture();
			OnCancelAllPointers();
		}

		#endregion

		#region Drop target

		void UpdateDropRegistration()
		{
			// Registration needs a handler, an attached window and a handle; a failed
			// RegisterDragDrop leaves the flag false, so the next call tries again.
			bool want = m_dropHandler != null && m_window != null && Handle != IntPtr.Zero;
			if (want && !m_dropRegistered)
				m_dropRegistered = WindowNative.RegisterDragDrop(Handle, this) == 0;
			else if (!want)
				RevokeDrop();
		}

		void RevokeDrop()
		{
			if (!m_dropRegistered)
				return;
			// The flag is cleared before revoking, so a second call does nothing.
			m_dropRegistered = false;
			WindowNative.RevokeDragDrop(Handle);
		}

		/// <summary>
		/// The drag in progress between DragEnter and Drop or DragLeave; it keeps the data and the
		/// last effect.
		/// </summary>
		DragOperation m_drag;

		sealed class DragOperation : IDragOperation
		{
			public Vector Point { get; set; }
			public IDataBundle DataBundle { get; set; }
			public uint Effect;
		}

		/// <summary>
		/// For example an action with bits 011 against allowed bits 001 reports 001.
		/// </summary>
		uint DropEffect(DragAction action, uint allowed)
		{
			// Only the actions the source allows are reported.
			return (uint)action & allowed;
		}

		public int DragEnter(System.Runtime.InteropServices.ComTypes.IDataObject pDataObj, uint grfKeyState, Win32.POINT pt, ref uint pdwEffect)
		{
			// The data bundle is built once here and reused by DragOver and Drop.
			m_drag = new DragOperation { DataBundle = DataBundle.FromDataObject(pDataObj), Point = FromScreenNative(new Vector(pt.X, pt.Y)) };
			var action = m_dropHandler == null ? DragAction.None : m_dropHandler.OnDragEnter(m_drag);
			pdwEffect = m_drag.Effect = DropEffect(action, pdwEffect);
			return 0;
		}

		public int DragOver(uint grfKeyState, Win32.POINT pt, ref uint pdwEffect)
		{
			// Without an entered drag or a handler the drop is refused with effect 0.
			if (m_drag == null || m_dropHandler == null)
			{
				pdwEffect = 0;
				return 0;
			}
			m_drag.Point = FromScreenNative(new Vector(pt.X, pt.Y));
			pdwEffect = m_drag.Effect = DropEffect(m_dropHandler.OnDragOver(m_drag), pdwEffect);
			return 0;
		}

		public int DragLeave()
		{
			// The drag is forgotten before the handler runs.
			m_drag = null;
			if (m_dropHandler != null)
				m_dropHandler.OnDragLeave();
			return 0;
		}

		public int Drop(System.Runtime.InteropServices.ComTypes.IDataObject pDataObj, uint grfKeyState, Win32.POINT pt, ref uint pdwEffect)
		{
			// A Drop without an earlier DragEnter gets a fresh operation whose effect is what the
			// source allowed.
			var drag = m_drag ?? new DragOperation { DataBundle = DataBundle.FromDataObject(pDataObj), Effect = pdwEffect };
			m_drag = null;
			drag.Point = FromScreenNative(new Vector(pt.X, pt.Y));
			bool ok = m_dropHandler != null && m_dropHandler.OnDrop(drag);
			// An accepted drop reports the last negotiated effect, a refused one 0.
			pdwEffect = ok ? drag.Effect : 0;
			return 0;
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
				// When the window still has this client set, clearing its Client property is left
				// to do the detaching; otherwise the client detaches itself.
				if (m_window != null)
				{
					var w = m_window;
					if (w.Client == this)
						w.Client = null;
					else
						((IWindowClient)this).DetachWindow();
				}
				RevokeDrop();
				// Going through the setter unlinks and disposes the renderer.
				Renderer = null;
			}
			// The native window is disposed whether or not disposing is true.
			m_native.Dispose();
		}

		/// <summary>
		/// The subclassed child HWND; messages go to the client's WndProc.
		/// </summary>
		sealed class ClientWindow : ParkedWindow
		{
			readonly GenericClient owner;

			public ClientWindow(GenericClient owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Every message goes to the owner's WndProc first.
			/// </summary>
			public override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
			{
				return owner.WndProc(Handle, message, wParam, lParam);
			}

			/// <summary>
			/// Lets the owner reach the parked window's default handling without entering its own
			/// WndProc again.
			/// </summary>
			public IntPtr BaseWndProc(uint message, IntPtr wParam, IntPtr lParam)
			{
				return base.WndProc(message, wParam, lParam);
			}
		}
	}
}
