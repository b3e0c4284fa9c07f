/*
 * Keeps windows alive without a visible parent by reparenting them under hidden parking-station
 * windows. There is one station per DPI mode, created lazily. Stations also reflect control
 * notifications and run UIThread.Drain when a drain message is posted to them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GuiKit.WinInterop
{
	[ComVisibleAttribute (false)]
	public class ParkedWindow : NativeWindow
	{
		public ParkedWindow () {}

		/// <summary>
		/// This map is shared by all ParkedWindows, and its entries are never removed.
		/// </summary>
		static Dictionary<DpiMode, ParkingStationWindow> parkingStations = new Dictionary<DpiMode, ParkingStationWindow> ();

		public void Create (string className, uint style, uint exStyle)
		{
			using (DpiContext.SetWindowMode ()) {
				// The window starts life as a child of the station for the current DPI mode.
				Create (GetParkingStation ().Handle, className, style, exStyle);
			}
		}
		
		public void Park ()
		{
			// The station is chosen by the window's own DPI mode, not the caller's.
			using (DpiContext.ForWindow (Handle)) {
				SetParent (GetParkingStation ().Handle);
			}
		}

		public void SetParent (IntPtr parent)
		{
			Win32.SetParent (Handle, parent);
		}

		public static ParkingStationWindow GetParkingStation ()
		{
			var mode = DpiContext.Current;
			ParkingStationWindow s;
			if (!parkingStations.TryGetValue (mode, out s)) {
				s = new ParkingStationWindow ();
				parkingStations.Add (mode, s);
			}
			return s;
		}
		
		public static void ParkAllChildWindows (IntPtr hWnd)
		{
			using (DpiContext.ForWindow (hWnd)) {
				var s = GetParkingStation ();
				IntPtr win;
				// The loop keeps taking the first remaining child, because each SetParent call
				// removes that child from hWnd. It ends when no child is left.
				for (;;) {
					win = Win32.GetWindow (hWnd, (uint)Win32.GW.CHILD);
					if (win == IntPtr.Zero)
						break;
					Win32.SetParent (win, s.Handle);
				}
			}
		}
		
		public class ParkingStationWindow : NativeWindow
		{
			const uint DrainMessage = 0x045A;

			public ParkingStationWindow ()
			{
				// The station is a zero-sized top-level window of the shared class, owned by the
				// desktop.
				Attach (Win32.CreateWindowEx (0, GenericWindow.ClassName, null, (uint)Win32.WS.OVERLAPPEDWINDOW, 0, 0, 0, 0, Win32.GetDesktopWindow (), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
			}
			
			public override IntPtr WndProc (uint message, IntPtr wParam, IntPtr lParam)
			{
				IntPtr retv = IntPtr.Zero;
				if (MessageReflection.ReflectMessages (Handle, message, wParam, lParam, ref retv))
					return retv;
				switch ((Win32.WM)message) {
					case Win32.WM.CTLCOLORBTN:
					case Win32.WM.CTLCOLORSTATIC:
						var parent = Win32.GetParent (lParam);
						// Colour requests from controls whose real parent is elsewhere are
						// forwarded to that parent, so they are painted as they would be there.
						if (parent != Handle) {
							return Win32.SendMessage (parent, message, wParam, lParam);
						}
						break;
					case (Win32.WM)DrainMessage:
						// This runs on the station's thread when a message posted by RequestDrain
						// is delivered.
						UIThread.Drain ();
						break;
				}
				return base.WndProc (message, wParam, lParam);
			}

			internal void RequestDrain ()
			{
				Win32.PostMessage (Handle, DrainMessage, IntPtr.Zero, IntPtr.Zero);
			}
		}
	}
}
