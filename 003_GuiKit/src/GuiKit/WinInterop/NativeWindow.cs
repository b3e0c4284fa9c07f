/*
 * Wraps one Win32 window handle. Attach subclasses the window through WeakSubclass, so messages
 * reach the virtual WndProc, or ExternalWndProc if that is set. The class also provides geometry,
 * style and text helpers. Position changes to child windows can be batched across all instances
 * between BeginDeferWindowPos and EndDeferWindowPos.
 */
using System;
using System.Runtime.InteropServices;

namespace GuiKit.WinInterop
{
	[ComVisibleAttribute (false)]
	public class NativeWindow : IDisposable, IWndProc
	{
		IntPtr window_handle = IntPtr.Zero;
		WeakSubclass wndProc;

		public delegate IntPtr InstanceWndProc (uint message, IntPtr wParam, IntPtr lParam);
		/// <summary>
		/// When set, this takes the place of the virtual WndProc for every message.
		/// </summary>
		public InstanceWndProc ExternalWndProc;

		public NativeWindow ()	{}

		~NativeWindow ()
		{
			// Runs without disposing: DestroyWindowSafe posts the destroy to the window's own
			// thread when the finalizer thread is not that thread.
			Dispose (false);
		}
		
		public virtual void Dispose (bool disposing)
		{
			if (wndProc != null) {
				wndProc.DestroyWindowSafe ();
				wndProc = null;
			}
		}
		
		public void Dispose ()
		{
			Dispose (true);
		}

		IntPtr IWndProc.WndProc (IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			// In trapping mode the handler runs inside UiDispatcher.Run. Any exception is printed
			// and rethrown, wrapped with the type and message parameters.
			if (Application.TrapExceptions) {
				IntPtr result = IntPtr.Zero;
				UiDispatcher.Run (() => {
					try {
						if (ExternalWndProc != null)
							result = ExternalWndProc (msg, wParam, lParam);
						else
							result = WndProc (msg, wParam, lParam);
					} catch (Exception ex) {
						Console.WriteLine (ex.ToString ());
						throw new Exception (string.Format ("while handling {0} WndProc 0x{1:x8} 0x{2:x8} 0x{3:x8}", GetType (), msg, wParam, lParam), ex);
					}
				});
				return result;
			}
			if (ExternalWndProc != null)
				return ExternalWndProc (msg, wParam, lParam);
			else
				return WndProc (msg, wParam, lParam);
		}
		
		public virtual IntPtr WndProc (uint message, IntPtr wParam, IntPtr lParam)
		{
			var retv = wndProc.DefWndProc (window_handle, message, wParam, lParam);
			// After WM_NCDESTROY the handle is no longer valid, so both the subclass and the
			// handle are cleared.
			if (message == (uint)Win32.WM.NCDESTROY) {
				wndProc = null;
				window_handle = IntPtr.Zero;
			}
			return retv;
		}

		public void Create (IntPtr parent, string className, uint style, uint exStyle)
		{
			using (VisualStyleContext.EnableVisualStyles (true)) {
				using (DpiContext.SetWindowMode ()) {
					// The window is created at 0,0 with zero size. Attach then subclasses it
					// immediately.
					Attach (Win32.CreateWindowEx (exStyle, className, null, style, 0, 0, 0, 0,
					                              parent, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
				}
			}
		}
		
		// like Dispose, but doesn't enter the critical finalizer on the window thread.
		public void DestroySafe ()
		{
			if (wndProc != null) {
				wndProc.DestroyWindowSafe ();
				wndProc = null;
			}
		}
	
		public WeakSubclass SubClass { get { return wndProc; } }

		public virtual void Attach (IntPtr handle)
		{
			// Each NativeWindow owns at most one handle at a time. Detach clears the handle so
			// that Attach can be called again.
			if (window_handle != IntPtr.Zero)
				throw new InvalidOperationException ("Attach was called on an already-created Window.");
			window_handle = handle;
			wndProc = new WeakSubclass (window_handle, this);
		}
		
		public virtual void Detach ()
		{
			if (wndProc != null) {
				// Disposing the subclass restores the window's original procedure. The window
				// itself stays alive.
				wndProc.Dispose ();
				wndProc = null;
			}
			window_handle = IntPtr.Zero;
		}

		public IntPtr SendMessage (uint message, IntPtr wParam, IntPtr lParam)
		{
			if (window_handle == IntPtr.Zero)
				throw new InvalidOperationException ("Can't send messages to a Window that hasn't been created.");
			return Win32.SendMessage (window_handle, message, wParam, lParam);
		}

		public uint Style {
			get { return Win32.GetWindowLong (window_handle, (int)Win32.GWL.STYLE); }
			set { Win32.SetWindowLong (window_handle, (int)Win32.GWL.STYLE, value); }
		}

		public uint ExStyle {
			get { return Win32.GetWindowLong (window_handle, (int)Win32.GWL.EXSTYLE); }
			set { Win32.SetWindowLong (window_handle, (int)Win32.GWL.EXSTYLE, value); }
		}

		public Win32.RECT Frame {
			get {
				Win32.RECT rect;
				Win32.GetWindowRect (window_handle, out rect);
				// GetWindowRect returns screen coordinates. For child windows the rect is
				// converted to the parent's client coordinates, which are the coordinates
				// SetWindowPos expects.
				if ((Style & (uint)Win32.WS.CHILD) != 0) {
					Win32.ScreenToClient (Win32.GetParent (Handle), ref rect);
				}
				return rect;
			}
			set {
				// Changes position and size only; the Z order and activation are left as they are.
				SetWindowPos (IntPtr.Zero, value.Left, value.Top, value.Width, value.Height, 
				              (uint)(Win32.WindowPositions.SWP_NOZORDER | Win32.WindowPositions.SWP_NOACTIVATE));
			}
		}
		
		public Win32.SIZE FrameSizeForClientSize (Win32.SIZE clientSize)
		{
			Win32.RECT rect = new Win32.RECT (0, 0, clientSize.Width, clientSize.Height);
			// Grows the client rect by the non-client area for the window's style, taking its DPI
			// and any menu into account.
			DpiContext.AdjustWindowRect (Handle, ref rect, Style, Win32.GetMenu (Handle) != IntPtr.Zero);
			return new Win32.SIZE (rect.Width, rect.Height);
		}

		public Win32.SIZE ClientSize {
			get { 
				Win32.RECT rect;
				Win32.GetClientRect (window_handle, out rect);
				return new Win32.SIZE (rect.Width, rect.Height);
			}
			set { 
				Win32.SIZE frameSize = FrameSizeForClientSize (value);
				// Keeps the current top-left corner and resizes the frame so the client area
				// reaches the requested size.
				Frame = new Win32.RECT (Frame.Left, Frame.Top, Frame.Left + frameSize.Width, Frame.Top + frameSize.Height);
			}
		}

		public string Text {
			get {
				// Allocates 32 characters more than the reported length, and passes the same count
				// to GetWindowText.
				int untrustedLength = Win32.GetWindowTextLength (window_handle) + 32;
				var sb = new System.Text.StringBuilder (untrustedLength);
				Win32.GetWindowText (window_handle, sb, untrustedLength);
				return sb.ToString ();
			}
			set {
				Win32.SetWindowText (window_handle, value);
			}
		}

		public void Invalidate ()
		{
			Win32.InvalidateRect (window_handle, IntPtr.Zero, true);
		}

		static IntPtr currentHdwp = IntPtr.Zero;
		/// <summary>
		/// These statics are shared by all instances, so nested Begin and End pairs form a single
		/// batch.
		/// </summary>
		static int deferDepth = 0;
		
		public static void BeginDeferWindowPos ()
		{
			deferDepth++;
			// Only the outermost Begin creates the batch, and only the matching outermost End
			// applies it.
			if (deferDepth == 1)
				currentHdwp = Win32.BeginDeferWindowPos (16);
		}

		public static void EndDeferWindowPos ()
		{
			deferDepth--;
			if (deferDepth == 0) {
				Win32.EndDeferWindowPos (currentHdwp);
				currentHdwp = IntPtr.Zero;
			}
		}

		public void SetWindowPos (IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags)
		{
			// Only child windows are deferred while a batch is open; other windows move at once.
			// DeferWindowPos may return a new handle, which replaces the stored one.
			if (currentHdwp != IntPtr.Zero && (Style & (uint)Win32.WS.CHILD) != 0)
				currentHdwp = Win32.DeferWindowPos (currentHdwp, window_handle, hWndInsertAfter, X, Y, cx, cy, uFlags);
			else
				Win32.SetWindowPos (window_handle, hWndInsertAfter, X, Y, cx, cy, uFlags);
		}

		public IntPtr Handle { get { return window_handle; } }
	}
}
