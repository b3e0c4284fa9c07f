using System;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;

namespace GuiKit
{
	/// <summary>
	/// The mouse cursor: its shape and its position in native screen pixels.
	/// </summary>
	public static class Cursor
	{
		const int IDC_ARROW = 32512;
		const int IDC_WAIT = 32514;
		const int IDC_SIZEWE = 32644;
		const int IDC_SIZENS = 32645;

		static CursorKind kind = CursorKind.Arrow;

		/// <summary>
		/// Setting the kind changes the cursor at once; the next WM_SETCURSOR sets it again.
		/// </summary>
		public static CursorKind Kind
		{
			get { return kind; }
			set
			{
				kind = value;
				Win32.SetCursor(Win32.LoadCursor(IntPtr.Zero, (IntPtr)ResourceId(value)));
			}
		}

		static int ResourceId(CursorKind k)
		{
			switch (k)
			{
				case CursorKind.Busy:
					return IDC_WAIT;
				case CursorKind.ResizeHorizontal:
					return IDC_SIZEWE;
				case CursorKind.ResizeVertical:
					return IDC_SIZENS;
				default:
					return IDC_ARROW;
			}
		}

		public static Vector NativePosition
		{
			get
			{
				Win32.POINT pt;
				Win32.GetCursorPos(out pt);
				return new Vector(pt.X, pt.Y);
			}
			set
			{
				SetCursorPos((int)Math.Round(value.X), (int)Math.Round(value.Y));
			}
		}

		[DllImport("user32.dll")]
		static extern bool SetCursorPos(int x, int y);
	}
}
