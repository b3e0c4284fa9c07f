/*
 * Subclasses a native window by swapping its window procedure for a managed delegate. Messages go
 * to an IWndProc that is held only weakly, and fall through to the original procedure once that
 * target is gone. The class also handles destruction across threads and can keep the menu and
 * child windows alive when the window is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GuiKit.WinInterop
{
	[ComVisibleAttribute (false)]
	public class WeakSubclass : IDisposable
	{
		IntPtr hWnd;
		IntPtr orgProc = IntPtr.Zero;
		/// <summary>
		/// Holding the delegate keeps it from being collected while native code still calls through
		/// its function pointer.
		/// </summary>
		Win32.WNDPROC newProc;
		/// <summary>
		/// Keeps every installed subclass reachable until it is disposed or its window receives
		/// WM_NCDESTROY.
		/// </summary>
		static HashSet<WeakSubclass> all_instances = new HashSet<WeakSubclass>();
		/// <summary>
		/// The owner is held weakly so that the subclass does not keep it alive.
		/// </summary>
		WeakReference<IWndProc> target;

		bool dontDestroyMenu, dontDestroyChildWindows;

		public WeakSubclass (IntPtr hWnd, IWndProc wndProc)
		{
			this.hWnd = hWnd;
			target = new WeakReference<IWndProc> (wndProc);
			this.orgProc = Win32.GetWindowLongPtr (hWnd, (int)Win32.GWL.WNDPROC);
			newProc = new Win32.WNDPROC (CallNext);
			Win32.SetWindowLongPtr (hWnd, (int)Win32.GWL.WNDPROC, Marshal.GetFunctionPointerForDelegate (newProc));
			all_instances.Add (this);
		}

		public void Dispose ()
		{
			if (hWnd != IntPtr.Zero) {
				Win32.SetWindowLongPtr (hWnd, (int)Win32.GWL.WNDPROC, orgProc);
				hWnd = IntPtr.Zero;
				all_instances.Remove (this);
			}
		}

		public IntPtr Handle { get { return hWnd; } }
		
		IntPtr CallNext (IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			IWndProc target;
			if (this.target.TryGetTarget (out target))
				return target.WndProc (hWnd, msg, wParam, lParam);
			return DefWndProc (hWnd, msg, wParam, lParam);
		}

		public bool DontDestroyMenu {
			get { return dontDestroyMenu; }
			set { dontDestroyMenu = value; }
		}

		public bool DontDestroyChildWindows {
			get { return dontDestroyChildWindows; }
			set { dontDestroyChildWindows = value; }
		}

		/// <summary>
		/// A registered message that asks the window to destroy itself on its own thread.
		/// </summary>
		internal static uint Win32DestroyWindowSafe = Win32.RegisterWindowMessage ("Win32DestroyWindowSafe_d8e6cb0f-0438-471c-9e04-09a6a7fe1b");

		public void DestroyWindowSafe ()
		{
			if (hWnd != IntPtr.Zero) {
				// A window can be destroyed directly only from the thread that owns it. From any
				// other thread a message is posted instead, and DefWndProc destroys the window
				// when that message arrives.
				if (Win32.GetWindowThreadProcessId (hWnd, IntPtr.Zero) == Win32.GetCurrentThreadId ()) {
					Win32.DestroyWindow (hWnd);
				} else {
					Win32.PostMessage (hWnd, Win32DestroyWindowSafe, IntPtr.Zero, IntPtr.Zero);
				}
			}
		}

		public IntPtr DefWndProc (IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
		{
			if (msg == (uint)Win32.WM.DESTROY) {
				if (DontDestroyMenu) {
					// DestroyWindow destroys the menu attached to a window, so the menu is
					// detached first to keep it alive.
					Win32.SetMenu (this.hWnd, IntPtr.Zero);
				}
				if (DontDestroyChildWindows) {
					// The child windows are moved to a parking station before destruction, so they
					// survive.
					ParkedWindow.ParkAllChildWindows (this.hWnd);
				}
			}
			IntPtr retv = Win32.CallWindowProc (orgProc, hWnd, msg, wParam, lParam);
			if (msg == (uint)Win32.WM.NCDESTROY) {
				this.hWnd = IntPtr.Zero;
				all_instances.Remove (this);
			}
			if (msg == Win32DestroyWindowSafe) {
				Win32.DestroyWindow (hWnd);
				return IntPtr.Zero;
			}
			return retv;
		}
	}
}
