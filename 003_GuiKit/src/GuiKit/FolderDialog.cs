/*
 * Shows the shell folder browser and returns the chosen file-system folder path. Prompt picks an
 * owner and enters a modal scope, then impl_Prompt fills a BROWSEINFO struct and calls
 * SHBrowseForFolderW. When Folder is already set, OnBrowseEvent preselects it once the dialog
 * reports it is initialized. The returned item id list is converted to a path and stored back in
 * Folder.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;

namespace GuiKit
{
	public class FolderDialog
	{
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct BrowseInfo
		{
			public IntPtr OwnerHandle;
			public IntPtr RootItemId;
			public string DisplayName;
			public string Title2;
			public uint Flags;
			public BrowseCallBackProc Callback;
			public IntPtr CallbackParam;
			public int ImageIndex;
		}

		public const int WM_USER = 0x400;
		public const int BFFM_INITIALIZED = 1;
		public const int BFFM_SELCHANGED = 2;
		public const int BFFM_VALIDATEFAILEDA = 3;
		public const int BFFM_VALIDATEFAILEDW = 4;
		public const int BFFM_IUNKNOWN = 5;
		public const int BFFM_SETSTATUSTEXTA = (WM_USER + 100);
		public const int BFFM_ENABLEOK = (WM_USER + 101);
		public const int BFFM_SETSELECTIONA = (WM_USER + 102);
		public const int BFFM_SETSELECTIONW = (WM_USER + 103);
		public const int BFFM_SETSTATUSTEXTW = (WM_USER + 104);
		public const int BFFM_SETOKTEXT = (WM_USER + 105);
		public const int BFFM_SETEXPANDED = (WM_USER + 106);

		public delegate int BrowseCallBackProc(IntPtr hwnd, int msg, IntPtr lp, IntPtr wp);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr SHBrowseForFolderW(ref BrowseInfo bi);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		static extern Boolean SHGetPathFromIDList(IntPtr pidl, [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder pszPath);

		/// <summary>
		/// Only file-system folders can be chosen; the style flag selects the resizable newer
		/// dialog, and the two are ORed together in impl_Prompt.
		/// </summary>
		uint flags = 1 /* BIF_RETURNONLYFSDIRS */;
		uint styleFlags = 0x40 /* BIF_NEWDIALOGSTYLE */;

		string folder;
		string title;
		public Window Owner;

		public FolderDialog() { }


		public string Folder
		{
			get => folder;
			set => folder = value;
		}

		public string Title
		{
			get => title;
			set => title = value;
		}

		public bool Prompt()
		{
			if (Owner is null) {
				Owner = Window.Active;
			}
			using (Window.EnterModal(Owner)) {
				return impl_Prompt();
			}
		}

		public bool impl_Prompt()
		{
			using (DpiContext.EnterMode(DpiMode.Window)) {
				BrowseInfo opt;
				opt = default;
				Marshal.SizeOf(typeof(BrowseInfo));
				opt.OwnerHandle = Win32.GetActiveWindow();
				opt.Title2 = title;
				if (!string.IsNullOrEmpty(folder)) {
					// The callback is wired only when there is a folder to preselect.
					opt.Callback = OnBrowseEvent;
				}
				opt.Flags = styleFlags | flags;
				var pid = SHBrowseForFolderW(ref opt);
				if (pid == IntPtr.Zero) {
					return false;
				}
				// 512 characters is above the 260-character MAX_PATH that SHGetPathFromIDList
				// writes into.
				var result = new StringBuilder(512);
				if (!SHGetPathFromIDList(pid, result)) {
					return false;
				}
				// The item id list is allocated by the shell and is released with the COM task
				// allocator.
				Marshal.FreeCoTaskMem(pid);

				folder = result.ToString();
				return true;
			}
		}

		public Int32 OnBrowseEvent(IntPtr hWnd, int msg, IntPtr lp, IntPtr lpData)
		{
			if (msg == FolderDialog.BFFM_INITIALIZED)
				Win32.SendMessageW(hWnd, FolderDialog.BFFM_SETSELECTIONW, (IntPtr)1, folder);
			return 0;
		}
	}
}
