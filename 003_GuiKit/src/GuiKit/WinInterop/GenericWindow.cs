/*
 * Registers one shared Win32 window class, named "ATK", whose window procedure is DefWindowProc,
 * and exposes its name for CreateWindowEx callers.
 */
using System;
using System.Runtime.InteropServices;

namespace GuiKit.WinInterop
{
	[ComVisibleAttribute (false)]
	public class GenericWindow
	{
		private static Win32.WNDCLASS window_class;
				
		/// <summary>
		/// Runs once, before the first use of the type. Reading ClassName therefore guarantees the
		/// class is registered before a window of it is created.
		/// </summary>
		static GenericWindow ()
		{
			window_class = new Win32.WNDCLASS ();

			window_class.style = Win32.CS_DBLCLKS;
			window_class.lpfnWndProc = new Win32.WNDPROC (Win32.DefWindowProc);
			window_class.lpszClassName = "ATK";
			// A zero background brush leaves background erasing to the window procedure.
			window_class.hbrBackground = IntPtr.Zero;
			window_class.hCursor = Win32.LoadCursor(IntPtr.Zero, new IntPtr (Win32.IDC_ARROW));
			Win32.RegisterClass (ref window_class);
		}

		public GenericWindow ()
		{
		}
		
		public static string ClassName {
			get { return "ATK"; }
		}
	}
}
