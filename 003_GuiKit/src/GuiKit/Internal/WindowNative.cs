/*
 * Declares the Win32 constants, structs and user32, gdi32 and ole32 imports that the window
 * classes call directly, plus two helpers that split a packed message parameter into signed 16-bit
 * halves. It holds no state. The structs use sequential layout and keep the native field order, so
 * callers fill in the size fields and pass them by ref as the imports declare.
 */
using System;
using System.Runtime.InteropServices;

namespace GuiKit.Internal
{
	/// <summary>
	/// user32/gdi32/ole32 entry points used by the window classes that the shared Win32 class does
	/// not declare.
	/// </summary>
	internal static class WindowNative
	{
		/// <summary>
		/// Show commands passed as nCmdShow to ShowWindow.
		/// </summary>
		public const int SW_HIDE = 0;
		public const int SW_SHOWNORMAL = 1;
		public const int SW_SHOWMINIMIZED = 2;
		public const int SW_SHOWMAXIMIZED = 3;
		public const int SW_SHOWNOACTIVATE = 4;
		public const int SW_SHOW = 5;
		public const int SW_MINIMIZE = 6;
		public const int SW_SHOWNA = 8;
		public const int SW_RESTORE = 9;

		/// <summary>
		/// Index for GetWindowLongPtr; for a top-level window it reads the owner window handle.
		/// </summary>
		public const int GWLP_HWNDPARENT = -8;

		/// <summary>
		/// RedrawWindow flags, ORed together: RDW_INVALIDATE | RDW_ALLCHILDREN | RDW_UPDATENOW =
		/// 0x181 invalidates the window and its children and paints them before the call returns.
		/// </summary>
		public const uint RDW_INVALIDATE = 0x1;
		public const uint RDW_ALLCHILDREN = 0x80;
		public const uint RDW_UPDATENOW = 0x100;

		/// <summary>
		/// Asks TrackMouseEvent for a single WM_MOUSELEAVE, so tracking has to be requested again
		/// after each leave.
		/// </summary>
		public const uint TME_LEAVE = 0x2;

		/// <summary>
		/// cbSize must hold Marshal.SizeOf of this struct before TrackMouseEvent is called.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct TRACKMOUSEEVENT
		{
			public int cbSize;
			public uint dwFlags;
			public IntPtr hwndTrack;
			public uint dwHoverTime;
		}

		/// <summary>
		/// The native POINT and RECT members are flattened into ints here, so the field order must
		/// not change; length must be set to the struct size before Get/SetWindowPlacement.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct WINDOWPLACEMENT
		{
			public int length;
			public int flags;
			public int showCmd;
			public int ptMinX, ptMinY;
			public int ptMaxX, ptMaxY;
			public int left, top, right, bottom;
		}

		/// <summary>
		/// Passed by ref to SetDIBitsToDevice in place of a full BITMAPINFO; a negative biHeight
		/// describes top-down rows.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct BITMAPINFOHEADER
		{
			public int biSize;
			public int biWidth;
			public int biHeight;
			public short biPlanes;
			public short biBitCount;
			public int biCompression;
			public int biSizeImage;
			public int biXPelsPerMeter;
			public int biYPelsPerMeter;
			public int biClrUsed;
			public int biClrImportant;
		}

		/// <summary>
		/// Unicode layout so dwTypeData marshals as UTF-16 for InsertMenuItemW; fMask selects which
		/// fields Windows reads.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct MENUITEMINFO
		{
			public int cbSize;
			public uint fMask;
			public uint fType;
			public uint fState;
			public uint wID;
			public IntPtr hSubMenu;
			public IntPtr hbmpChecked;
			public IntPtr hbmpUnchecked;
			public IntPtr dwItemData;
			public string dwTypeData;
			public uint cch;
			public IntPtr hbmpItem;
		}

		/// <summary>
		/// The bool fields marshal as 4-byte Win32 BOOLs, and the 32 reserved bytes complete the
		/// native size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct PAINTSTRUCT
		{
			public IntPtr hdc;
			public bool fErase;
			public int left, top, right, bottom;
			public bool fRestore;
			public bool fIncUpdate;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
			public byte[] rgbReserved;
		}

		/// <summary>
		/// Each BeginPaint must be matched by EndPaint with the same PAINTSTRUCT, even if nothing
		/// is drawn.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern IntPtr BeginPaint(IntPtr hwnd, out PAINTSTRUCT lpPaint);

		[DllImport("user32.dll")]
		public static extern bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

		/// <summary>
		/// The RECT is passed by ref, so this import always invalidates a given rectangle and
		/// cannot take a null one.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "InvalidateRect")]
		public static extern bool InvalidateRect(IntPtr hWnd, ref WinInterop.Win32.RECT lpRect, bool bErase);

		[DllImport("user32.dll")]
		public static extern uint GetSysColor(int nIndex);

		[DllImport("user32.dll")]
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		public static extern bool IsWindowVisible(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool IsWindowEnabled(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool IsWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool IsIconic(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool IsZoomed(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr SetActiveWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool UpdateWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

		[DllImport("user32.dll")]
		public static extern IntPtr SetCapture(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern bool ReleaseCapture();

		[DllImport("user32.dll")]
		public static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT lpEventTrack);

		[DllImport("user32.dll")]
		public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

		[DllImport("user32.dll")]
		public static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

		[DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
		public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll")]
		public static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

		[DllImport("user32.dll")]
		public static extern bool DrawMenuBar(IntPtr hWnd);

		[DllImport("user32.dll")]
		public static extern IntPtr CreateMenu();

		[DllImport("user32.dll")]
		public static extern IntPtr CreatePopupMenu();

		[DllImport("user32.dll")]
		public static extern bool DestroyMenu(IntPtr hMenu);

		[DllImport("user32.dll")]
		public static extern int GetMenuItemCount(IntPtr hMenu);

		[DllImport("user32.dll")]
		public static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);

		[DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "InsertMenuItemW")]
		public static extern bool InsertMenuItem(IntPtr hMenu, uint item, bool fByPosition, ref MENUITEMINFO lpmii);

		[DllImport("user32.dll", EntryPoint = "TrackPopupMenuEx")]
		public static extern int TrackPopupMenuEx(IntPtr hMenu, uint uFlags, int x, int y, IntPtr hwnd, ref WinInterop.Win32.TPMPARAMS lptpm);

		[DllImport("user32.dll")]
		public static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint crKey, byte bAlpha, uint dwFlags);

		/// <summary>
		/// Returns the number of scan lines copied, 0 on failure.
		/// </summary>
		[DllImport("gdi32.dll")]
		public static extern int SetDIBitsToDevice(IntPtr hdc, int xDest, int yDest, uint w, uint h, int xSrc, int ySrc, uint startScan, uint cLines, IntPtr lpvBits, ref BITMAPINFOHEADER lpbmi, uint colorUse);

		/// <summary>
		/// Needs OLE initialized on the calling thread; both drag-drop imports return an HRESULT,
		/// not a bool.
		/// </summary>
		[DllImport("ole32.dll")]
		public static extern int RegisterDragDrop(IntPtr hwnd, [MarshalAs(UnmanagedType.Interface)] object pDropTarget);

		[DllImport("ole32.dll")]
		public static extern int RevokeDragDrop(IntPtr hwnd);

		/// <summary>
		/// Casting to short keeps the low 16 bits sign-extended, so screen coordinates left of or
		/// above the origin stay negative: lParam 0x0030FFFB gives LoWord -5 and HiWord 48.
		/// </summary>
		public static int LoWord(IntPtr value)
		{
			return unchecked((short)(long)value);
		}

		public static int HiWord(IntPtr value)
		{
			// Shifts the second 16-bit half down before the same sign-extending cast.
			return unchecked((short)((long)value >> 16));
		}
	}
}
