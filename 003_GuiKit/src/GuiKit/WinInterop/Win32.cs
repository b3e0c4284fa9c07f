// Callers in 003 also name these Win32 types without the Win32 prefix.
global using RECT = GuiKit.WinInterop.Win32.RECT;
global using POINT = GuiKit.WinInterop.Win32.POINT;
global using NMHDR = GuiKit.WinInterop.Win32.NMHDR;
global using PAINTSTRUCT = GuiKit.WinInterop.Win32.PAINTSTRUCT;
global using WM = GuiKit.WinInterop.Win32.WM;
global using WS = GuiKit.WinInterop.Win32.WS;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace GuiKit.WinInterop
{
	/// <summary>
	/// The user32, gdi32, comctl32, kernel32, ole32 and winmm calls, structures and constants the
	/// toolkit uses. All text calls are the Unicode (W) entry points.
	/// </summary>
	[ComVisible (false)]
	public static partial class Win32
	{
		/// <summary>
		/// Library names for the DllImport attributes. The user32, gdi32 and comctl32 names sit in
		/// public nested classes so that declarations outside this class can refer to them. The
		/// kernel32 and ole32 names are private constants.
		/// </summary>
		public static class User32 { public const string Dll = "user32.dll"; }
		public static class GDI32 { public const string Dll = "gdi32.dll"; }
		public static class CommCtrl { public const string Dll = "comctl32.dll"; }
		const string Kernel32 = "kernel32.dll";
		const string Ole32 = "ole32.dll";

		#region Structures

		/// <summary>
		/// Matches the native RECT layout of four 32-bit ints. Right and Bottom are the exclusive
		/// far edges, so (10,20,110,70) gives Width 100 and Height 50. An inverted rectangle gives
		/// negative sizes.
		/// </summary>
		[StructLayout (LayoutKind.Sequential)]
		public struct RECT
		{
			public int Left, Top, Right, Bottom;

			public RECT (int left, int top, int right, int bottom)
			{
				Left = left;
				Top = top;
				Right = right;
				Bottom = bottom;
			}

			public int Width { get { return Right - Left; } }
			public int Height { get { return Bottom - Top; } }
		}

		[StructLayout (LayoutKind.Sequential)]
		public struct POINT
		{
			public int X, Y;

			public POINT (int x, int y)
			{
				X = x;
				Y = y;
			}
		}

		[StructLayout (LayoutKind.Sequential)]
		public struct SIZE
		{
			public int Width, Height;

			public SIZE (int width, int height)
			{
				Width = width;
				Height = height;
			}
		}

		/// <summary>
		/// Filled by GetMessage or PeekMessage, then passed by ref to TranslateMessage,
		/// IsDialogMessage and DispatchMessage. The field order must match the native MSG because
		/// the struct is marshalled as a block.
		/// </summary>
		[StructLayout (LayoutKind.Sequential)]
		public struct MSG
		{
			public IntPtr hWnd;
			public uint message;
			public IntPtr wParam;
			public IntPtr lParam;
			public uint time;
			public POINT pt;
		}

		[StructLayout (LayoutKind.Sequential)]
		public struct NMHDR
		{
			public IntPtr hwndFrom;
			public IntPtr idFrom;
			public int code;
		}

		/// <summary>
		/// CharSet.Unicode marshals the two strings as UTF-16 pointers, which is what
		/// RegisterClassW expects. lpfnWndProc becomes a native function pointer. The delegate
		/// passed here must stay referenced from managed code for as long as windows of the class
		/// can receive messages, because the native pointer does not keep it alive.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct WNDCLASS
		{
			public uint style;
			public WNDPROC lpfnWndProc;
			public int cbClsExtra;
			public int cbWndExtra;
			public IntPtr hInstance;
			public IntPtr hIcon;
			public IntPtr hCursor;
			public IntPtr hbrBackground;
			public string lpszMenuName;
			public string lpszClassName;
		}

		/// <summary>
		/// Every BOOL field is marshalled as a 4-byte int, and rgbReserved as an inline 32-byte
		/// array, so the struct has the native size that BeginPaint fills in. The same instance
		/// must be passed back to EndPaint.
		/// </summary>
		[StructLayout (LayoutKind.Sequential)]
		public struct PAINTSTRUCT
		{
			public IntPtr hdc;
			[MarshalAs (UnmanagedType.Bool)] public bool fErase;
			public RECT rcPaint;
			[MarshalAs (UnmanagedType.Bool)] public bool fRestore;
			[MarshalAs (UnmanagedType.Bool)] public bool fIncUpdate;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = 32)] public byte[] rgbReserved;
		}

		/// <summary>
		/// cbSize has to be set to the marshalled size of this struct before CreateActCtx is
		/// called. lpResourceName is an IntPtr rather than a string, so it can carry an integer
		/// resource id as well as a string pointer. It is only read when dwFlags includes
		/// ACTCTX_FLAG_RESOURCE_NAME_VALID.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct ACTCTX
		{
			public int cbSize;
			public uint dwFlags;
			public string lpSource;
			public ushort wProcessorArchitecture;
			public ushort wLangId;
			public string lpAssemblyDirectory;
			public IntPtr lpResourceName;
			public string lpApplicationName;
			public IntPtr hModule;
		}

		[StructLayout (LayoutKind.Sequential)]
		public struct TPMPARAMS
		{
			public uint size;
			public RECT rcExclude;
		}

		[StructLayout (LayoutKind.Sequential)]
		public struct DRAWITEMSTRUCT
		{
			public uint CtlType;
			public uint CtlID;
			public uint itemID;
			public uint itemAction;
			public uint itemState;
			public IntPtr hwndItem;
			public IntPtr hDC;
			public RECT rcItem;
			public IntPtr itemData;
		}

		/// <summary>
		/// The window receiving WM_MEASUREITEM writes itemWidth and itemHeight into this struct.
		/// IMeasureItemHook takes it by ref, so those writes reach the native caller.
		/// </summary>
		[StructLayout (LayoutKind.Sequential)]
		public struct MEASUREITEMSTRUCT
		{
			public uint CtlType;
			public uint CtlID;
			public uint itemID;
			public uint itemWidth;
			public uint itemHeight;
			public IntPtr itemData;
		}

		[StructLayout (LayoutKind.Sequential)]
		public struct INITCOMMONCONTROLSEX
		{
			public int dwSize;
			public uint dwICC;

			// A new value asks for the standard and Win95 control classes.
			public INITCOMMONCONTROLSEX ()
			{
				// Only an explicit new INITCOMMONCONTROLSEX() runs this constructor. default
				// values and array elements stay zeroed. The size is 8, for two 4-byte fields, and
				// dwICC is 0xFF | 0x4000 = 0x40FF.
				dwSize = Marshal.SizeOf<INITCOMMONCONTROLSEX> ();
				dwICC = ICC_WIN95_CLASSES | ICC_STANDARD_CLASSES;
			}
		}

		[StructLayout (LayoutKind.Sequential)]
		struct TRIVERTEX
		{
			public int x, y;
			public ushort Red, Green, Blue, Alpha;

			/// <summary>
			/// A COLORREF stores red in its low byte, then green, then blue. Each 8-bit channel is
			/// moved into the high byte of a 16-bit channel. For example, 0x00336699 gives Red
			/// 0x9900, Green 0x6600 and Blue 0x3300. Alpha stays 0.
			/// </summary>
			public TRIVERTEX (int x, int y, uint colorref)
			{
				this.x = x;
				this.y = y;
				Red = (ushort)((colorref & 0xFF) << 8);
				Green = (ushort)(((colorref >> 8) & 0xFF) << 8);
				Blue = (ushort)(((colorref >> 16) & 0xFF) << 8);
				Alpha = 0;
			}
		}

		[StructLayout (LayoutKind.Sequential)]
		struct GRADIENT_RECT
		{
			/// <summary>
			/// Indexes into the vertex array that is passed alongside this mesh to GradientFill.
			/// </summary>
			public uint UpperLeft, LowerRight;
		}

		public delegate IntPtr WNDPROC (IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		#endregion

		#region Enumerations

		/// <summary>
		/// The enum form of a few messages, also reachable through the global alias WM. Calls that
		/// take a uint message need a cast. Several values repeat the uint WM_ constants below, for
		/// example PAINT and WM_PAINT are both 0x000F.
		/// </summary>
		public enum WM : uint
		{
			DESTROY = 0x0002,
			SIZE = 0x0005,
			PAINT = 0x000F,
			DRAWITEM = 0x002B,
			MEASUREITEM = 0x002C,
			NOTIFY = 0x004E,
			NCDESTROY = 0x0082,
			COMMAND = 0x0111,
			HSCROLL = 0x0114,
			VSCROLL = 0x0115,
			CTLCOLORMSGBOX = 0x0132,
			CTLCOLOREDIT = 0x0133,
			CTLCOLORLISTBOX = 0x0134,
			CTLCOLORBTN = 0x0135,
			CTLCOLORDLG = 0x0136,
			CTLCOLORSCROLLBAR = 0x0137,
			CTLCOLORSTATIC = 0x0138,
		}

		/// <summary>
		/// Window styles as an enum, reachable through the global alias WS. CreateWindowEx and
		/// SetWindowLong take uint, so these values must be cast. They match the WS_ constants
		/// where both exist.
		/// </summary>
		public enum WS : uint
		{
			TABSTOP = 0x00010000,
			OVERLAPPEDWINDOW = 0x00CF0000,
			CLIPCHILDREN = 0x02000000,
			CLIPSIBLINGS = 0x04000000,
			VISIBLE = 0x10000000,
			CHILD = 0x40000000,
		}

		/// <summary>
		/// GetWindowLong and the related calls take an int index, so these negative values must be
		/// cast. WNDPROC (-4) holds a pointer-sized value and belongs with the Ptr variants.
		/// </summary>
		public enum GWL : int
		{
			WNDPROC = -4,
			STYLE = -16,
			EXSTYLE = -20,
		}

		public enum GW : uint
		{
			/// <summary>
			/// Same value as GetWindowType.GW_CHILD. GetWindow takes a uint command, so either enum
			/// needs a cast.
			/// </summary>
			CHILD = 5,
		}

		[Flags]
		public enum WindowPositions : uint
		{
			SWP_NOZORDER = 0x0004,
			SWP_NOACTIVATE = 0x0010,
		}

		public enum DPI_AWARENESS : int
		{
			/// <summary>
			/// The value GetAwarenessFromDpiAwarenessContext returns for a context handle.
			/// </summary>
			INVALID = -1,
			UNAWARE = 0,
			SYSTEM_AWARE = 1,
			PER_MONITOR_AWARE = 2,
		}

		/// <summary>
		/// The predefined DPI_AWARENESS_CONTEXT handle values.
		/// </summary>
		public enum DPI_AWARENESS_CONTEXT : long
		{
			/// <summary>
			/// These are pseudo-handle values, not real handles. The long base type keeps them
			/// negative until they are cast through long to IntPtr, where -4 becomes the
			/// all-ones-minus-3 pointer value.
			/// </summary>
			UNAWARE = -1,
			SYSTEM_AWARE = -2,
			PER_MONITOR_AWARE = -3,
			PER_MONITOR_AWARE_V2 = -4,
		}

		#endregion

		#region Constants

		/// <summary>
		/// Plain uint message numbers that can be passed to SendMessage and the other calls without
		/// a cast.
		/// </summary>
		public const uint WM_PAINT = 0x000F;
		public const uint WM_CANCELMODE = 0x001F;
		public const uint WM_DRAWITEM = 0x002B;
		public const uint WM_MEASUREITEM = 0x002C;
		public const uint WM_SETFONT = 0x0030;
		public const uint WM_GETDLGCODE = 0x0087;
		public const uint WM_NCMOUSEMOVE = 0x00A0;
		public const uint WM_NCLBUTTONDOWN = 0x00A1;
		public const uint WM_NCLBUTTONDBLCLK = 0x00A3;
		public const uint WM_NCRBUTTONDOWN = 0x00A4;
		public const uint WM_NCRBUTTONDBLCLK = 0x00A6;
		public const uint WM_NCMBUTTONDOWN = 0x00A7;
		public const uint WM_NCMBUTTONDBLCLK = 0x00A9;
		/// <summary>
		/// WM_KEYFIRST and WM_MOUSEFIRST mark the start of the keyboard and mouse message ranges.
		/// They share their values with WM_KEYDOWN (0x0100) and with the message just before
		/// WM_LBUTTONDOWN.
		/// </summary>
		public const uint WM_KEYFIRST = 0x0100;
		public const uint WM_KEYDOWN = 0x0100;
		public const uint WM_KEYUP = 0x0101;
		public const uint WM_CHAR = 0x0102;
		public const uint WM_SYSKEYDOWN = 0x0104;
		public const uint WM_SYSKEYUP = 0x0105;
		public const uint WM_SYSCHAR = 0x0106;
		public const uint WM_SYSDEADCHAR = 0x0107;
		public const uint WM_COMMAND = 0x0111;
		public const uint WM_MOUSEFIRST = 0x0200;
		public const uint WM_LBUTTONDOWN = 0x0201;
		public const uint WM_LBUTTONDBLCLK = 0x0203;
		public const uint WM_RBUTTONDOWN = 0x0204;
		public const uint WM_RBUTTONDBLCLK = 0x0206;
		public const uint WM_MBUTTONDOWN = 0x0207;
		public const uint WM_MBUTTONDBLCLK = 0x0209;
		public const uint WM_MOUSEWHEEL = 0x020A;

		public const uint WS_TABSTOP = 0x00010000;
		public const uint WS_GROUP = 0x00020000;
		public const uint WS_VSCROLL = 0x00200000;
		public const uint WS_VISIBLE = 0x10000000;
		public const uint WS_CHILD = 0x40000000;
		public const uint WS_EX_CLIENTEDGE = 0x00000200;

		/// <summary>
		/// int copies of GWL values, ready to pass to GetWindowLong and SetWindowLong without
		/// casting. GWL_ID reads the control id that GetDlgCtrlID also returns.
		/// </summary>
		public const int GWL_STYLE = -16;
		public const int GWL_ID = -12;

		/// <summary>
		/// A window class needs CS_DBLCLKS to receive the double-click messages listed above.
		/// IDC_ARROW is a resource id, so it is cast to IntPtr and passed to LoadCursor with a zero
		/// instance.
		/// </summary>
		public const uint CS_DBLCLKS = 0x0008;
		public const int IDC_ARROW = 32512;
		public const uint PM_REMOVE = 0x0001;
		public const int VK_ESCAPE = 0x1B;

		/// <summary>
		/// BN_CLICKED and CBN_SELCHANGE are notification codes that arrive in the high word of
		/// wParam with WM_COMMAND. The CB_ values are messages sent to a combo box.
		/// </summary>
		public const int BN_CLICKED = 0;
		public const uint CBS_DROPDOWNLIST = 0x0003;
		public const int CBN_SELCHANGE = 1;
		public const uint CB_DELETESTRING = 0x0144;
		public const uint CB_GETCURSEL = 0x0147;
		public const uint CB_INSERTSTRING = 0x014A;
		public const uint CB_SETCURSEL = 0x014E;
		/// <summary>
		/// List box styles. With LBS_OWNERDRAWFIXED the parent receives WM_MEASUREITEM and
		/// WM_DRAWITEM. LBS_HASSTRINGS keeps the item text inside the control.
		/// </summary>
		public const uint LBS_NOTIFY = 0x0001;
		public const uint LBS_OWNERDRAWFIXED = 0x0010;
		public const uint LBS_HASSTRINGS = 0x0040;
		public const uint LBS_NOINTEGRALHEIGHT = 0x0100;
		public const uint LB_SETITEMHEIGHT = 0x01A0;
		/// <summary>
		/// A bit in DRAWITEMSTRUCT.itemState that is set while the item being drawn is selected.
		/// </summary>
		public const uint ODS_SELECTED = 0x0001;

		/// <summary>
		/// Indexes for GetSysColor and GetSysColorBrush.
		/// </summary>
		public const int COLOR_WINDOW = 5;
		public const int COLOR_WINDOWTEXT = 8;
		/// <summary>
		/// The mode for SetBkMode that leaves the background behind drawn text unpainted.
		/// </summary>
		public const int TRANSPARENT = 1;
		public const uint DT_RIGHT = 0x0002;
		public const uint DT_VCENTER = 0x0004;
		public const uint DT_SINGLELINE = 0x0020;
		/// <summary>
		/// With DT_CALCRECT, DrawText draws nothing. It only adjusts the RECT it was given to the
		/// size the text needs. DT_VCENTER only takes effect together with DT_SINGLELINE.
		/// </summary>
		public const uint DT_CALCRECT = 0x0400;
		public const uint DT_NOPREFIX = 0x0800;
		public const int FW_NORMAL = 400;
		public const int FW_BOLD = 700;

		public const uint ACTCTX_FLAG_RESOURCE_NAME_VALID = 0x008;
		/// <summary>
		/// Private because only the INITCOMMONCONTROLSEX constructor uses them.
		/// </summary>
		const uint ICC_WIN95_CLASSES = 0x000000FF;
		const uint ICC_STANDARD_CLASSES = 0x00004000;

		#endregion

		#region user32: windows and messages

		/// <summary>
		/// RegisterClass returns a zero atom on failure. SetLastError = true lets
		/// Marshal.GetLastPInvokeError report why.
		/// </summary>
		[DllImport (User32.Dll, EntryPoint = "RegisterClassW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern ushort RegisterClass (ref WNDCLASS lpWndClass);

		/// <summary>
		/// Returns IntPtr.Zero when the window cannot be created, and the cause is then available
		/// from the last P/Invoke error.
		/// </summary>
		[DllImport (User32.Dll, EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CreateWindowEx (uint dwExStyle, string lpClassName, string lpWindowName, uint dwStyle,
			int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

		[DllImport (User32.Dll, SetLastError = true)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool DestroyWindow (IntPtr hWnd);

		[DllImport (User32.Dll, EntryPoint = "DefWindowProcW")]
		public static extern IntPtr DefWindowProc (IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// lpPrevWndFunc is the procedure that was read or replaced through the GWL.WNDPROC slot.
		/// Messages a subclass does not handle are forwarded through this call.
		/// </summary>
		[DllImport (User32.Dll, EntryPoint = "CallWindowProcW")]
		public static extern IntPtr CallWindowProc (IntPtr lpPrevWndFunc, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport (User32.Dll, EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
		public static extern uint RegisterWindowMessage (string lpString);

		[DllImport (User32.Dll, EntryPoint = "SendMessageW")]
		public static extern IntPtr SendMessage (IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// An overload for messages whose lParam is a string. The string is marshalled as a UTF-16
		/// buffer that only lives for the duration of the call.
		/// </summary>
		[DllImport (User32.Dll, CharSet = CharSet.Unicode)]
		public static extern IntPtr SendMessageW (IntPtr hWnd, uint msg, IntPtr wParam, string lParam);

		/// <summary>
		/// Queues the message and returns without waiting for it to be handled, unlike SendMessage.
		/// </summary>
		[DllImport (User32.Dll, EntryPoint = "PostMessageW")]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool PostMessage (IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		[DllImport (User32.Dll, EntryPoint = "GetMessageW")]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool GetMessage (out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

		[DllImport (User32.Dll, EntryPoint = "PeekMessageW")]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool PeekMessage (out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool TranslateMessage (ref MSG lpMsg);

		[DllImport (User32.Dll, EntryPoint = "DispatchMessageW")]
		public static extern IntPtr DispatchMessage (ref MSG lpMsg);

		[DllImport (User32.Dll, EntryPoint = "IsDialogMessageW")]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool IsDialogMessage (IntPtr hDlg, ref MSG lpMsg);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool WaitMessage ();

		[DllImport (User32.Dll)]
		public static extern void PostQuitMessage (int nExitCode);

		/// <summary>
		/// The non-Ptr entry points read and write 32-bit values only. Pointer-sized slots such as
		/// GWL.WNDPROC go through GetWindowLongPtr and SetWindowLongPtr.
		/// </summary>
		[DllImport (User32.Dll, EntryPoint = "GetWindowLongW")]
		public static extern uint GetWindowLong (IntPtr hWnd, int nIndex);

		[DllImport (User32.Dll, EntryPoint = "SetWindowLongW")]
		public static extern uint SetWindowLong (IntPtr hWnd, int nIndex, uint dwNewLong);

		[DllImport (User32.Dll, EntryPoint = "GetWindowLongPtrW")]
		public static extern IntPtr GetWindowLongPtr (IntPtr hWnd, int nIndex);

		[DllImport (User32.Dll, EntryPoint = "SetWindowLongPtrW")]
		public static extern IntPtr SetWindowLongPtr (IntPtr hWnd, int nIndex, IntPtr dwNewLong);

		/// <summary>
		/// nMaxCount includes the terminating null, so a buffer sized GetWindowTextLength + 1 holds
		/// the whole text.
		/// </summary>
		[DllImport (User32.Dll, EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
		public static extern int GetWindowText (IntPtr hWnd, StringBuilder lpString, int nMaxCount);

		[DllImport (User32.Dll, EntryPoint = "GetWindowTextLengthW")]
		public static extern int GetWindowTextLength (IntPtr hWnd);

		[DllImport (User32.Dll, EntryPoint = "SetWindowTextW", CharSet = CharSet.Unicode)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool SetWindowText (IntPtr hWnd, string lpString);

		[DllImport (User32.Dll, EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
		static extern int GetClassName (IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

		public static string GetClassName (IntPtr hWnd)
		{
			// Class names are at most 256 characters.
			var sb = new StringBuilder (257);
			// A class name is at most 256 characters, and the extra slot holds the terminator. A
			// zero result, meaning failure or an invalid window, becomes an empty string.
			return GetClassName (hWnd, sb, sb.Capacity) > 0 ? sb.ToString () : string.Empty;
		}

		[DllImport (User32.Dll)]
		public static extern IntPtr GetParent (IntPtr hWnd);

		[DllImport (User32.Dll, SetLastError = true)]
		public static extern IntPtr SetParent (IntPtr hWndChild, IntPtr hWndNewParent);

		[DllImport (User32.Dll)]
		public static extern IntPtr GetWindow (IntPtr hWnd, uint uCmd);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool IsChild (IntPtr hWndParent, IntPtr hWnd);

		[DllImport (User32.Dll)]
		public static extern IntPtr GetDesktopWindow ();

		[DllImport (User32.Dll)]
		public static extern IntPtr GetActiveWindow ();

		[DllImport (User32.Dll)]
		public static extern IntPtr GetFocus ();

		[DllImport (User32.Dll)]
		public static extern IntPtr SetFocus (IntPtr hWnd);

		[DllImport (User32.Dll)]
		public static extern IntPtr GetCapture ();

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool EnableWindow (IntPtr hWnd, [MarshalAs (UnmanagedType.Bool)] bool bEnable);

		[DllImport (User32.Dll)]
		public static extern IntPtr GetDlgItem (IntPtr hDlg, int nIDDlgItem);

		[DllImport (User32.Dll)]
		public static extern int GetDlgCtrlID (IntPtr hWnd);

		[DllImport (User32.Dll)]
		public static extern IntPtr GetMenu (IntPtr hWnd);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool SetMenu (IntPtr hWnd, IntPtr hMenu);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool TrackPopupMenuEx (IntPtr hMenu, uint uFlags, int x, int y, IntPtr hWnd, ref TPMPARAMS lptpm);

		/// <summary>
		/// Passing IntPtr.Zero as lpdwProcessId skips the process id. The returned thread id can be
		/// compared with GetCurrentThreadId.
		/// </summary>
		[DllImport (User32.Dll)]
		public static extern uint GetWindowThreadProcessId (IntPtr hWnd, IntPtr lpdwProcessId);

		#endregion

		#region user32: geometry and painting

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool GetWindowRect (IntPtr hWnd, out RECT lpRect);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool GetClientRect (IntPtr hWnd, out RECT lpRect);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool ClientToScreen (IntPtr hWnd, ref POINT lpPoint);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool ScreenToClient (IntPtr hWnd, ref POINT lpPoint);

		[DllImport (User32.Dll, SetLastError = true)]
		static extern int MapWindowPoints (IntPtr hWndFrom, IntPtr hWndTo, ref RECT lpPoints, uint cPoints);

		/// <summary>
		/// Converts both corners of a screen rectangle to hWnd's client coordinates.
		/// </summary>
		public static bool ScreenToClient (IntPtr hWnd, ref RECT lpRect)
		{
			Marshal.SetLastPInvokeError (0);
			// MapWindowPoints returns the offsets it applied, so a zero result is also a valid
			// outcome when both offsets are zero. The last error is cleared first, so that a zero
			// result with no error set counts as success. For example, a client origin at screen
			// (0,0) returns 0 with error 0, and the method returns true.
			return MapWindowPoints (IntPtr.Zero, hWnd, ref lpRect, 2) != 0 || Marshal.GetLastPInvokeError () == 0;
		}

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool GetCursorPos (out POINT lpPoint);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool SetWindowPos (IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

		/// <summary>
		/// BeginDeferWindowPos starts a batch. Each DeferWindowPos returns the handle the next call
		/// must use. EndDeferWindowPos applies all the moves together.
		/// </summary>
		[DllImport (User32.Dll)]
		public static extern IntPtr BeginDeferWindowPos (int nNumWindows);

		[DllImport (User32.Dll)]
		public static extern IntPtr DeferWindowPos (IntPtr hWinPosInfo, IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool EndDeferWindowPos (IntPtr hWinPosInfo);

		/// <summary>
		/// Enlarges a client-area rectangle to the window rectangle that the given style needs.
		/// </summary>
		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool AdjustWindowRect (ref RECT lpRect, uint dwStyle, [MarshalAs (UnmanagedType.Bool)] bool bMenu);

		/// <summary>
		/// Passing IntPtr.Zero for lpRect invalidates the whole client area.
		/// </summary>
		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool InvalidateRect (IntPtr hWnd, IntPtr lpRect, [MarshalAs (UnmanagedType.Bool)] bool bErase);

		/// <summary>
		/// BeginPaint is valid only inside WM_PAINT, and EndPaint must receive the same
		/// PAINTSTRUCT.
		/// </summary>
		[DllImport (User32.Dll)]
		public static extern IntPtr BeginPaint (IntPtr hWnd, out PAINTSTRUCT lpPaint);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool EndPaint (IntPtr hWnd, ref PAINTSTRUCT lpPaint);

		/// <summary>
		/// A DC from GetDC must be returned with ReleaseDC on the same window.
		/// </summary>
		[DllImport (User32.Dll)]
		public static extern IntPtr GetDC (IntPtr hWnd);

		[DllImport (User32.Dll)]
		public static extern int ReleaseDC (IntPtr hWnd, IntPtr hDC);

		[DllImport (User32.Dll)]
		public static extern int FillRect (IntPtr hDC, ref RECT lprc, IntPtr hbr);

		[DllImport (User32.Dll, EntryPoint = "DrawTextW", CharSet = CharSet.Unicode)]
		public static extern int DrawText (IntPtr hdc, string lpchText, int cchText, ref RECT lprc, uint format);

		[DllImport (User32.Dll)]
		public static extern uint GetSysColor (int nIndex);

		/// <summary>
		/// The same native function as the int overload, typed with ElementSysColor. Both return a
		/// COLORREF.
		/// </summary>
		[DllImport (User32.Dll)]
		public static extern uint GetSysColor (ElementSysColor nIndex);

		[DllImport (User32.Dll)]
		public static extern IntPtr GetSysColorBrush (int nIndex);

		[DllImport (User32.Dll, EntryPoint = "LoadCursorW")]
		public static extern IntPtr LoadCursor (IntPtr hInstance, IntPtr lpCursorName);

		[DllImport (User32.Dll)]
		public static extern IntPtr SetCursor (IntPtr hCursor);

		[DllImport (User32.Dll)]
		public static extern int GetSystemMetrics (int nIndex);

		#endregion

		#region user32: DPI awareness

		[DllImport (User32.Dll)]
		public static extern IntPtr GetThreadDpiAwarenessContext ();

		/// <summary>
		/// SetThreadDpiAwarenessContext returns the previous context, which can be passed back
		/// later to restore it, or zero when the value is rejected.
		/// </summary>
		[DllImport (User32.Dll)]
		public static extern IntPtr SetThreadDpiAwarenessContext (IntPtr dpiContext);

		public static IntPtr SetThreadDpiAwarenessContext (DPI_AWARENESS_CONTEXT dpiContext)
		{
			// An enum cannot convert directly to IntPtr, so the cast goes through long, which
			// preserves the sign of values such as -4.
			return SetThreadDpiAwarenessContext ((IntPtr)(long)dpiContext);
		}

		[DllImport (User32.Dll)]
		public static extern IntPtr GetWindowDpiAwarenessContext (IntPtr hWnd);

		[DllImport (User32.Dll)]
		public static extern DPI_AWARENESS GetAwarenessFromDpiAwarenessContext (IntPtr value);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		static extern bool IsValidDpiAwarenessContext (IntPtr value);

		[DllImport (User32.Dll)]
		public static extern int GetDpiForWindow (IntPtr hWnd);

		[DllImport (User32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool AdjustWindowRectExForDpi (ref RECT lpRect, uint dwStyle, [MarshalAs (UnmanagedType.Bool)] bool bMenu, uint dwExStyle, int dpi);

		[DllImport (User32.Dll)]
		public static extern int GetSystemMetricsForDpi (int nIndex, int dpi);

		/// <summary>
		/// Null until the first read. After that it holds the cached answer, so the exports are
		/// probed only once.
		/// </summary>
		static bool? perMonitorV2Supported;

		/// <summary>
		/// True when the system accepts the per-monitor (v2) awareness context.
		/// </summary>
		public static bool IsPerMonitorV2Supported {
			get {
				// The && order checks both exports before calling IsValidDpiAwarenessContext. On a
				// user32 that lacks the function, the P/Invoke is never reached, so it cannot fail
				// to bind.
				if (!perMonitorV2Supported.HasValue)
					perMonitorV2Supported = IsApiAvailable (User32.Dll, "IsValidDpiAwarenessContext")
						&& IsApiAvailable (User32.Dll, "GetDpiForWindow")
						&& IsValidDpiAwarenessContext ((IntPtr)(long)DPI_AWARENESS_CONTEXT.PER_MONITOR_AWARE_V2);
				return perMonitorV2Supported.Value;
			}
		}

		#endregion

		#region gdi32 and msimg32

		/// <summary>
		/// Creates an information context, which can be queried but not drawn on. It must be freed
		/// with DeleteDC.
		/// </summary>
		[DllImport (GDI32.Dll, EntryPoint = "CreateICW", CharSet = CharSet.Unicode)]
		public static extern IntPtr CreateIC (string pszDriver, string pszDevice, string pszPort, IntPtr pdm);

		[DllImport (GDI32.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool DeleteDC (IntPtr hdc);

		/// <summary>
		/// Returns the object that was previously selected, which should be selected back before
		/// the DC is released.
		/// </summary>
		[DllImport (GDI32.Dll)]
		public static extern IntPtr SelectObject (IntPtr hdc, IntPtr h);

		[DllImport (GDI32.Dll)]
		public static extern int SetBkMode (IntPtr hdc, int mode);

		[DllImport (GDI32.Dll)]
		public static extern uint SetTextColor (IntPtr hdc, uint color);

		/// <summary>
		/// The raw msimg32 entry point, kept private behind the RECT overload below.
		/// </summary>
		[DllImport ("msimg32.dll", EntryPoint = "GradientFill")]
		[return: MarshalAs (UnmanagedType.Bool)]
		static extern bool GradientFill (IntPtr hdc, TRIVERTEX[] pVertex, uint nVertex, ref GRADIENT_RECT pMesh, uint nMesh, uint ulMode);

		/// <summary>
		/// Fills rect with a linear gradient between two COLORREF values, top to bottom when
		/// vertical, else left to right.
		/// </summary>
		public static bool GradientFill (IntPtr hdc, ref RECT rect, uint color1, uint color2, bool vertical)
		{
			// The first vertex sits on the top-left corner with color1, and the second on the
			// bottom-right corner with color2. Mode 1 blends from top to bottom and 0 from left to
			// right. For example, a vertical fill of (0,0,100,20) shades from color1 at row 0 to
			// color2 at row 20.
			var vertices = new TRIVERTEX[] {
				new TRIVERTEX (rect.Left, rect.Top, color1),
				new TRIVERTEX (rect.Right, rect.Bottom, color2),
			};
			var mesh = new GRADIENT_RECT { UpperLeft = 0, LowerRight = 1 };
			return GradientFill (hdc, vertices, 2, ref mesh, 1, vertical ? 1u /* GRADIENT_FILL_RECT_V */ : 0u);
		}

		#endregion

		#region comctl32 and activation contexts

		/// <summary>
		/// The argument should be created with new so that its constructor fills dwSize and dwICC.
		/// </summary>
		[DllImport (CommCtrl.Dll)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool InitCommonControlsEx (ref INITCOMMONCONTROLSEX picce);

		/// <summary>
		/// On failure CreateActCtx returns INVALID_HANDLE_VALUE, which is -1 rather than zero.
		/// ActivateActCtx hands out a cookie that DeactivateActCtx needs later.
		/// </summary>
		[DllImport (Kernel32, EntryPoint = "CreateActCtxW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CreateActCtx (ref ACTCTX actctx);

		[DllImport (Kernel32, SetLastError = true)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool ActivateActCtx (IntPtr hActCtx, out IntPtr lpCookie);

		[DllImport (Kernel32, SetLastError = true)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool DeactivateActCtx (uint dwFlags, IntPtr ulCookie);

		#endregion

		#region kernel32, winmm

		[DllImport (Kernel32)]
		public static extern uint GetCurrentThreadId ();

		[DllImport (Kernel32, EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr LoadLibrary (string lpLibFileName);

		[DllImport (Kernel32, EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
		static extern IntPtr GetModuleHandle (string lpModuleName);

		/// <summary>
		/// GetProcAddress has only an ANSI export, and export names are ANSI, so ExactSpelling with
		/// CharSet.Ansi binds that export.
		/// </summary>
		[DllImport (Kernel32, CharSet = CharSet.Ansi, ExactSpelling = true)]
		static extern IntPtr GetProcAddress (IntPtr hModule, string lpProcName);

		/// <summary>
		/// True when the library can be loaded and exports the named function.
		/// </summary>
		public static bool IsApiAvailable (string library, string function)
		{
			// A library that is already loaded is found without loading it again. Otherwise
			// LoadLibrary loads it and never frees it. Either step failing, or a missing export,
			// gives false. For example, ("user32.dll", "GetDpiForWindow") returns false on a
			// user32 without that export.
			IntPtr module = GetModuleHandle (library);
			if (module == IntPtr.Zero)
				module = LoadLibrary (library);
			return module != IntPtr.Zero && GetProcAddress (module, function) != IntPtr.Zero;
		}

		/// <summary>
		/// A lock returns a pointer into a global memory block, such as an HGLOBAL clipboard
		/// medium, and must be matched by GlobalUnlock. GlobalSize can exceed the size of the data
		/// in the block.
		/// </summary>
		[DllImport (Kernel32)]
		public static extern IntPtr GlobalLock (IntPtr hMem);

		[DllImport (Kernel32)]
		[return: MarshalAs (UnmanagedType.Bool)]
		public static extern bool GlobalUnlock (IntPtr hMem);

		[DllImport (Kernel32)]
		public static extern UIntPtr GlobalSize (IntPtr hMem);

		/// <summary>
		/// Requests a timer resolution of uPeriod milliseconds for the process.
		/// </summary>
		[DllImport ("winmm.dll")]
		public static extern uint timeBeginPeriod (uint uPeriod);

		/// <summary>
		/// The show state the process was started with (STARTUPINFO.wShowWindow).
		/// </summary>
		public static class StartupInfo
		{
			// The strings stay IntPtr: they belong to the process and must not be freed by marshalling.
			[StructLayout (LayoutKind.Sequential)]
			struct STARTUPINFO
			{
				public int cb;
				/// <summary>
				/// The pointer fields are kept as IntPtr so that the marshaller never tries to free
				/// them.
				/// </summary>
				public IntPtr lpReserved, lpDesktop, lpTitle;
				public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
				public uint dwFlags;
				public ushort wShowWindow;
				public ushort cbReserved2;
				public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
			}

			[DllImport (Kernel32, EntryPoint = "GetStartupInfoW", CharSet = CharSet.Unicode)]
			static extern void GetStartupInfo (out STARTUPINFO lpStartupInfo);

			public static ProcessWindowStyle GetInitialWindowStyle ()
			{
				GetStartupInfo (out STARTUPINFO si);
				// Without STARTF_USESHOWWINDOW the wShowWindow field carries no meaning, so the
				// window starts normal. For example, a shortcut set to run minimized passes 7 and
				// yields Minimized.
				if ((si.dwFlags & 0x1 /* STARTF_USESHOWWINDOW */) == 0)
					return ProcessWindowStyle.Normal;
				switch (si.wShowWindow) {
					case 0: // SW_HIDE
						return ProcessWindowStyle.Hidden;
					case 2: // SW_SHOWMINIMIZED
					case 6: // SW_MINIMIZE
					case 7: // SW_SHOWMINNOACTIVE
					case 11: // SW_FORCEMINIMIZE
						return ProcessWindowStyle.Minimized;
					case 3: // SW_SHOWMAXIMIZED
						return ProcessWindowStyle.Maximized;
					// Values not listed, such as SW_SHOWNORMAL, map to Normal.
					default:
						return ProcessWindowStyle.Normal;
				}
			}
		}

		#endregion

		#region ole32: clipboard and drag and drop

		/// <summary>
		/// These return HRESULTs, where 0 means success. OleFlushClipboard renders the data on the
		/// clipboard so that it stays available after the process releases it.
		/// </summary>
		[DllImport (Ole32)]
		public static extern int OleGetClipboard (out IDataObject ppDataObj);

		[DllImport (Ole32)]
		public static extern int OleSetClipboard (IDataObject pDataObj);

		[DllImport (Ole32)]
		public static extern int OleFlushClipboard ();

		/// <summary>
		/// Frees the storage of a medium that a GetData call filled in.
		/// </summary>
		[DllImport (Ole32)]
		public static extern void ReleaseStgMedium (ref STGMEDIUM pmedium);

		/// <summary>
		/// PreserveSig keeps each HRESULT as a return value instead of turning failures into
		/// exceptions. POINT is passed by value, and pdwEffect is read for the allowed effects and
		/// written with the chosen one.
		/// </summary>
		[ComImport, Guid ("00000122-0000-0000-C000-000000000046"), InterfaceType (ComInterfaceType.InterfaceIsIUnknown)]
		public interface IDropTarget
		{
			[PreserveSig]
			int DragEnter (IDataObject pDataObj, uint grfKeyState, POINT pt, ref uint pdwEffect);
			[PreserveSig]
			int DragOver (uint grfKeyState, POINT pt, ref uint pdwEffect);
			[PreserveSig]
			int DragLeave ();
			[PreserveSig]
			int Drop (IDataObject pDataObj, uint grfKeyState, POINT pt, ref uint pdwEffect);
		}

		[ComImport, Guid ("00000121-0000-0000-C000-000000000046"), InterfaceType (ComInterfaceType.InterfaceIsIUnknown)]
		public interface IDropSource
		{
			/// <summary>
			/// QueryContinueDrag is asked repeatedly during a drag whether to continue, drop or
			/// cancel, based on Escape and the key and button state. GiveFeedback lets the source
			/// show its own cursor for the current effect.
			/// </summary>
			[PreserveSig]
			int QueryContinueDrag ([MarshalAs (UnmanagedType.Bool)] bool fEscapePressed, uint grfKeyState);
			[PreserveSig]
			int GiveFeedback (uint dwEffect);
		}

		#endregion
	}
}
