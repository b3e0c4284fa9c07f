/*
 * Forwards notifications that a parent window receives back to the child control that caused them.
 * ParkingStationWindow calls ReflectMessages first from its WndProc.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GuiKit.WinInterop
{
	[ComVisibleAttribute (false)]
	public class MessageReflection
	{
		/// <summary>
		/// Only one hook is kept; each registration replaces the previous one.
		/// </summary>
		static IMeasureItemHook measureItemHook;
		static object marshalStruct;

		public MessageReflection ()
		{
		}
		
		public static object MarshalStruct { get { return marshalStruct; } }
		static void SetMarshalStruct (object o) { marshalStruct = o; }
		
		public static void RegisterMeasureItemHook (IMeasureItemHook callback)
		{
			measureItemHook = callback;
		}

		/// <summary>
		/// Returns true when the message was fully handled and retv holds the answer. Returns false
		/// when the caller should continue its own processing.
		/// </summary>
		public static bool ReflectMessages (IntPtr hwnd, uint message, IntPtr wParam, IntPtr lParam, ref IntPtr retv)
		{
			IntPtr refwnd = IntPtr.Zero;
			bool retv_valid = true;
			switch (message) {
				case (uint)Win32.WM.HSCROLL:
				case (uint)Win32.WM.VSCROLL:
				case (uint)Win32.WM.COMMAND:
					// For these messages lParam is already the control's handle.
					refwnd = lParam;
					break;
				case (uint)Win32.WM.MEASUREITEM:
					if (measureItemHook != null) {
						// With a hook registered, the hook fills in the measurements directly. The
						// struct is copied in, changed, and written back to lParam, and the
						// message is not forwarded.
						Win32.MEASUREITEMSTRUCT mis = (Win32.MEASUREITEMSTRUCT)GuiKit.MarshalStruct.FromPointer<Win32.MEASUREITEMSTRUCT> (lParam);
						measureItemHook.OnMeasureItem (ref mis);
						GuiKit.MarshalStruct.ToPointer<Win32.MEASUREITEMSTRUCT> (mis, lParam, true);
						return true;
					}
					// Without a hook, the control is looked up by the dialog item ID carried in
					// wParam.
					refwnd = Win32.GetDlgItem (hwnd, wParam.ToInt32 ());
					break;
				case (uint)Win32.WM.DRAWITEM:
					Win32.DRAWITEMSTRUCT dis = (Win32.DRAWITEMSTRUCT)GuiKit.MarshalStruct.FromPointer<Win32.DRAWITEMSTRUCT> (lParam);
					refwnd = dis.hwndItem;
					break;
				case (uint)Win32.WM.NOTIFY:
					Win32.NMHDR nmhdr = (Win32.NMHDR)GuiKit.MarshalStruct.FromPointer<Win32.NMHDR> (lParam);
					refwnd = nmhdr.hwndFrom;
					break;
				case (uint)Win32.WM.CTLCOLORBTN:
				case (uint)Win32.WM.CTLCOLOREDIT:
				case (uint)Win32.WM.CTLCOLORDLG:
				case (uint)Win32.WM.CTLCOLORLISTBOX:
				case (uint)Win32.WM.CTLCOLORMSGBOX:
				case (uint)Win32.WM.CTLCOLORSCROLLBAR:
				case (uint)Win32.WM.CTLCOLORSTATIC:
					refwnd = lParam;
					// The control still receives the message, but false is returned so the caller
					// keeps processing. ParkingStationWindow relies on this to forward these
					// messages to the real parent.
					retv_valid = false;
					break;
			}
			if (refwnd != IntPtr.Zero) {
				// The control receives the original message number plus 0x1C00, with the same
				// parameters.
				retv = Win32.SendMessage (refwnd, 0x1C00u + message, wParam, lParam);
				if (retv_valid)
					return true;
			}
			return false;
		}
	}
}
