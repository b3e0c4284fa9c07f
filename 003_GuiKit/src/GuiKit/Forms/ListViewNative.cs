/*
 * Native list view structures with sequential layout for marshalling, and the comctl32 image list
 * functions used with them.
 */
using System;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;

namespace GuiKit.Forms
{
	/// <summary>
	/// Native list view structures and image list functions (outside the generic ListView, as
	/// generic types cannot be marshalled).
	/// </summary>
	internal static class ListViewNative
	{
		/// <summary>
		/// Fields follow the native layout in order; reordering or removing one shifts every later
		/// field.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct LVITEM
		{
			public uint mask;
			public int iItem, iSubItem;
			public uint state, stateMask;
			public IntPtr pszText;
			public int cchTextMax, iImage;
			public IntPtr lParam;
			public int iIndent, iGroupId;
			public uint cColumns;
			public IntPtr puColumns, piColFmt;
			public int iGroup;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct LVCOLUMN
		{
			public uint mask;
			public int fmt, cx;
			public IntPtr pszText;
			public int cchTextMax, iSubItem, iImage, iOrder, cxMin, cxDefault, cxIdeal;
		}

		/// <summary>
		/// A display-info notification is a header followed by the item, so the notification
		/// pointer can be read as this struct.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct NMLVDISPINFO
		{
			public Win32.NMHDR hdr;
			public LVITEM item;
		}

		/// <summary>
		/// Returns an image list handle for images of size cx by cy, starting with room for initial
		/// images and growing by grow.
		/// </summary>
		[DllImport("comctl32.dll")]
		internal static extern IntPtr ImageList_Create(int cx, int cy, uint flags, int initial, int grow);

		[DllImport("comctl32.dll")]
		internal static extern int ImageList_Add(IntPtr himl, IntPtr hbmImage, IntPtr hbmMask);

		[DllImport("comctl32.dll")]
		internal static extern bool ImageList_Destroy(IntPtr himl);
	}
}
