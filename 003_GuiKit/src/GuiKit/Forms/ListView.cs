/*
 * Wraps the native report-mode list control as a virtual view over the inherited _items list. Rows
 * store only callback markers, so the control asks for text, images and indents when it draws, and
 * the handler answers from FormatItem, GetImage and GetIndent. Callbacks set in the constructor
 * keep native rows in step with _items as items are added, removed and moved. User changes to
 * checks and selection come back as item-changed notifications. Changes the code makes itself run
 * inside Quietly, whose counter makes the notify handler ignore them. Columns live in a list and
 * are pushed to the control on load, on scale change and through IColumnUpdater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;
using static GuiKit.Forms.ListViewNative;

namespace GuiKit.Forms
{
	/// <summary>
	/// A native report-style list view. Each column shows FormatItem(item, column.Index); items may
	/// have check boxes (GetItemCheck / SetItemCheck; a null check shows no box), images, indents
	/// and bold text. Texts are asked for when drawn, so UpdateItem only repaints.
	/// </summary>
	public class ListView<T> : ListControl<T>, IColumnUpdater
	{
		const uint LVS_REPORT = 0x0001, LVS_SINGLESEL = 0x0004, LVS_SHOWSELALWAYS = 0x0008, LVS_NOCOLUMNHEADER = 0x4000;
		const uint LVS_EX_CHECKBOXES = 0x4, LVS_EX_FULLROWSELECT = 0x20, LVS_EX_DOUBLEBUFFER = 0x10000;
		const uint LVM_FIRST = 0x1000;
		const uint LVM_SETIMAGELIST = LVM_FIRST + 3, LVM_DELETEITEM = LVM_FIRST + 8;
		const uint LVM_GETNEXTITEM = LVM_FIRST + 12, LVM_ENSUREVISIBLE = LVM_FIRST + 19, LVM_REDRAWITEMS = LVM_FIRST + 21;
		const uint LVM_DELETECOLUMN = LVM_FIRST + 28, LVM_GETCOLUMNWIDTH = LVM_FIRST + 29, LVM_SETCOLUMNWIDTH = LVM_FIRST + 30;
		const uint LVM_SETITEMSTATE = LVM_FIRST + 43, LVM_GETITEMSTATE = LVM_FIRST + 44, LVM_GETSELECTEDCOUNT = LVM_FIRST + 50;
		const uint LVM_SETEXTENDEDLISTVIEWSTYLE = LVM_FIRST + 54, LVM_INSERTITEMW = LVM_FIRST + 77, LVM_SETCOLUMNW = LVM_FIRST + 96;
		const uint LVM_INSERTCOLUMNW = LVM_FIRST + 97, LVM_SETITEMTEXTW = LVM_FIRST + 116;
		const uint LVIF_TEXT = 0x1, LVIF_IMAGE = 0x2, LVIF_STATE = 0x8, LVIF_INDENT = 0x10;
		const uint LVIS_FOCUSED = 0x1, LVIS_SELECTED = 0x2, LVIS_STATEIMAGEMASK = 0xF000;
		const uint LVCF_FMT = 0x1, LVCF_WIDTH = 0x2, LVCF_TEXT = 0x4, LVCF_SUBITEM = 0x8;
		const int LVNI_SELECTED = 0x2, LVSCW_AUTOSIZE_USEHEADER = -2, I_IMAGENONE = -2;
		const int LVN_ITEMCHANGED = -101, LVN_GETDISPINFOW = -177, NM_DBLCLK = -3, NM_CUSTOMDRAW = -12;
		const uint CDDS_PREPAINT = 0x1, CDDS_ITEMPREPAINT = 0x10001, CDRF_NEWFONT = 0x2, CDRF_NOTIFYITEMDRAW = 0x20;
		/// <summary>
		/// The reflected notify message that WndProc hands to OnNotify.
		/// </summary>
		const uint WM_NOTIFY_REFLECTED = 0x1C00 + 0x004E, WM_CONTEXTMENU = 0x007B;
		/// <summary>
		/// The standard marker telling the control to request text through LVN_GETDISPINFOW instead
		/// of storing it.
		/// </summary>
		static readonly IntPtr LPSTR_TEXTCALLBACK = (IntPtr)(-1);
		const int I_IMAGECALLBACK = -1, I_INDENTCALLBACK = -1;

		/// <summary>
		/// A column's position in this list is also its native column and sub-item index; its Index
		/// is the data column passed to FormatItem.
		/// </summary>
		readonly List<ListViewColumn> columns = new List<ListViewColumn>();
		/// <summary>
		/// Caches each Image's slot in the current native image list; CreateImageList clears it
		/// because the slots belong to one list.
		/// </summary>
		readonly Dictionary<Image, int> imageIndices = new Dictionary<Image, int>();
		bool multiSelect;
		bool hasCheckBoxes;
		bool showColumnHeaders = true;
		bool hasImages;
		/// <summary>
		/// Nesting counter; while it is above zero, LVN_ITEMCHANGED is ignored, so programmatic
		/// changes raise neither SetItemCheck nor selection events.
		/// </summary>
		int quiet;
		/// <summary>
		/// Set from posting until the posted report runs, so a burst of per-item notifications
		/// gives one OnSelectionChanged.
		/// </summary>
		bool selectionPosted;
		IntPtr imageList, boldFont;
		double boldFontScale;

		/// <summary>
		/// Text of an item for a data column (ListViewColumn.Index).
		/// </summary>
		public Func<T, int, string> FormatItem;
		/// <summary>
		/// A null result shows no check box for that item (state image 0).
		/// </summary>
		public Func<T, bool?> GetItemCheck;
		/// <summary>
		/// Called when the user toggles a box; the shown check is then re-read from GetItemCheck.
		/// </summary>
		public Action<T, bool> SetItemCheck;
		public Func<Menu> ProvideContextMenu;
		/// <summary>
		/// Gets a key down (virtual key code); returning false marks it handled.
		/// </summary>
		public Func<int, bool> KeyDown;
		/// <summary>
		/// Gets a typed character; returning false marks it handled.
		/// </summary>
		public Func<char, bool> KeyChar;
		/// <summary>
		/// Used only while HasImages is true.
		/// </summary>
		public Func<T, Image> GetImage;
		public Func<T, int> GetIndent;
		/// <summary>
		/// While null, custom draw is not requested and every row uses the normal font.
		/// </summary>
		public Func<T, bool> GetIsBold;

		public ListView()
		{
			CreateNative("SysListView32", Style(), Win32.WS_EX_CLIENTEDGE);
			UpdateExtendedStyle();
			// Removal runs quietly, so item-changed notifications from deleting a row raise no
			// events.
			_items.onItemAdded = (i, item) => InsertNative(i, item);
			_items.onItemRemoved = (i, item) => Quietly(() => SendMessage(LVM_DELETEITEM, (IntPtr)i, IntPtr.Zero));
			// A move is a delete plus an insert. Selection is read before the delete and put back
			// at the new index because the inserted row starts unselected. The item is taken from
			// _items[to].
			_items.onItemMoved = (from, to) =>
			{
				var selected = GetIndexSelected(from);
				Quietly(() => SendMessage(LVM_DELETEITEM, (IntPtr)from, IntPtr.Zero));
				InsertNative(to, _items[to]);
				if (selected)
					Quietly(() => SetState(to, LVIS_SELECTED, LVIS_SELECTED));
			};
		}

		uint Style()
		{
			// Single-select unless multiSelect is set; the header is hidden when showColumnHeaders
			// is false.
			return Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_TABSTOP | LVS_REPORT | LVS_SHOWSELALWAYS
				| (multiSelect ? 0 : LVS_SINGLESEL) | (showColumnHeaders ? 0 : LVS_NOCOLUMNHEADER);
		}

		void UpdateStyle()
		{
			// Only these two bits change after creation; every other bit of the window's current
			// style is kept. Before the handle exists, nothing happens.
			const uint mask = LVS_SINGLESEL | LVS_NOCOLUMNHEADER;
			if (Handle != IntPtr.Zero)
				Win32.SetWindowLong(Handle, -16 /* GWL_STYLE */, (Win32.GetWindowLong(Handle, -16) & ~mask) | (Style() & mask));
		}

		void UpdateExtendedStyle()
		{
			// The mask covers all three bits, so turning check boxes off clears that bit. For
			// example, with hasCheckBoxes false, ex lacks LVS_EX_CHECKBOXES while the mask
			// includes it.
			uint ex = LVS_EX_FULLROWSELECT | LVS_EX_DOUBLEBUFFER | (hasCheckBoxes ? LVS_EX_CHECKBOXES : 0);
			SendMessage(LVM_SETEXTENDEDLISTVIEWSTYLE, (IntPtr)(LVS_EX_FULLROWSELECT | LVS_EX_DOUBLEBUFFER | LVS_EX_CHECKBOXES), (IntPtr)ex);
		}

		void Quietly(Action action)
		{
			// The finally restores the counter even if the action throws; calls may nest.
			quiet++;
			try
			{
				action();
			}
			finally
			{
				quiet--;
			}
		}

		#region Columns

		public IEnumerable<ListViewColumn> LoadColumns
		{
			set
			{
				// Deletes from last to first so each index is still valid, and detaches updaters
				// so old columns stop pushing changes here.
				for (int i = columns.Count - 1; i >= 0; i--)
				{
					columns[i].Updater = null;
					SendMessage(LVM_DELETECOLUMN, (IntPtr)i, IntPtr.Zero);
				}
				columns.Clear();
				if (value == null)
					return;
				foreach (var c in value)
				{
					c.Updater = this;
					columns.Add(c);
					SetColumn(columns.Count - 1, LVM_INSERTCOLUMNW);
				}
				// Items already there need callbacks for the new sub-items.
				for (int i = 0; i < _items.Count; i++)
					SetSubItemCallbacks(i);
			}
		}

		void SetColumn(int position, uint message)
		{
			// fmt 0, 1 and 2 are left, right and centre. Width is scaled, so 100 at scale 1.5
			// gives 150 px. The title is copied to unmanaged memory and freed once the synchronous
			// send returns.
			var c = columns[position];
			var h = c.DataFormat & Gravity.HorizontalMask;
			var col = new LVCOLUMN
			{
				mask = LVCF_FMT | LVCF_WIDTH | LVCF_TEXT | LVCF_SUBITEM,
				fmt = h == Gravity.Right ? 1 : h == Gravity.CenterHorizontal ? 2 : 0,
				cx = (int)Math.Round(c.Width * PixelScale),
				pszText = Marshal.StringToHGlobalUni(c.Title ?? string.Empty),
				iSubItem = position,
			};
			try
			{
				SendStruct(message, (IntPtr)position, col);
			}
			finally
			{
				Marshal.FreeHGlobal(col.pszText);
			}
			FitStretchColumn();
		}

		/// <summary>
		/// Columns not in this view are ignored; redraw invalidates the whole client area with
		/// erase.
		/// </summary>
		void IColumnUpdater.UpdateColumn(ListViewColumn column, bool redraw)
		{
			int i = columns.IndexOf(column);
			if (i < 0)
				return;
			SetColumn(i, LVM_SETCOLUMNW);
			if (redraw)
				Win32.InvalidateRect(Handle, IntPtr.Zero, true);
		}

		/// <summary>
		/// A column whose DataFormat fills horizontally takes the rest of the width.
		/// </summary>
		void FitStretchColumn()
		{
			// Stretches only when the first fill column is also the last column. Auto-sizing the
			// last column with the header flag makes it fill the remaining width.
			int i = columns.FindIndex(c => (c.DataFormat & Gravity.FillHorizontal) == Gravity.FillHorizontal);
			if (i >= 0 && i == columns.Count - 1)
				SendMessage(LVM_SETCOLUMNWIDTH, (IntPtr)i, (IntPtr)LVSCW_AUTOSIZE_USEHEADER);
		}

		/// <summary>
		/// The widths of the columns, for saving and restoring a layout.
		/// </summary>
		public double[] ColumnWidths
		{
			get
			{
				var s = PixelScale;
				// Reads the live native widths and unscales them, so 150 px at scale 1.5 reads as
				// 100.
				return columns.Select((c, i) => SendMessage(LVM_GETCOLUMNWIDTH, (IntPtr)i, IntPtr.Zero).ToInt32() / s).ToArray();
			}
			set
			{
				if (value == null)
					return;
				// Extra entries and non-positive widths are skipped, so a saved layout from a
				// different column set partly applies.
				for (int i = 0; i < Math.Min(value.Length, columns.Count); i++)
				{
					if (value[i] > 0)
						columns[i].Width = value[i];
				}
			}
		}

		#endregion

		#region Options

		public override bool MultiSelect
		{
			get { return multiSelect; }
			set { multiSelect = value; UpdateStyle(); }
		}

		public bool ShowColumnHeaders
		{
			get { return showColumnHeaders; }
			set { showColumnHeaders = value; UpdateStyle(); }
		}

		public bool HasCheckBoxes
		{
			get { return hasCheckBoxes; }
			set
			{
				// After the extended style changes, each row's state image is reset. Without
				// GetItemCheck, RefreshCheck leaves rows as they are.
				hasCheckBoxes = value;
				UpdateExtendedStyle();
				RefreshChecks();
			}
		}

		public bool HasImages
		{
			get { return hasImages; }
			set
			{
				hasImages = value;
				CreateImageList();
			}
		}

		#endregion

		#region Items

		void InsertNative(int index, T item)
		{
			// Text, image and indent are all callbacks, so nothing is stored natively. The row
			// goes in quietly, and isNew makes the check show unchecked even without GetItemCheck.
			var lvi = new LVITEM { mask = LVIF_TEXT | LVIF_IMAGE | LVIF_INDENT, iItem = index, pszText = LPSTR_TEXTCALLBACK, iImage = I_IMAGECALLBACK, iIndent = I_INDENTCALLBACK };
			Quietly(() =>
			{
				SendStruct(LVM_INSERTITEMW, IntPtr.Zero, lvi);
				SetSubItemCallbacks(index);
				RefreshCheck(index, true);
			});
		}

		void SetSubItemCallbacks(int index)
		{
			// Starts at 1 because sub-item 0 is the item itself, already marked as callback text
			// in InsertNative.
			for (int c = 1; c < columns.Count; c++)
				SendStruct(LVM_SETITEMTEXTW, (IntPtr)index, new LVITEM { iSubItem = c, pszText = LPSTR_TEXTCALLBACK });
		}

		/// <summary>
		/// Shows the item's check as GetItemCheck gives it (unchecked for a new item without it).
		/// </summary>
		void RefreshCheck(int index, bool isNew = false)
		{
			// Does nothing without check boxes, for a bad index, or for an existing row when
			// GetItemCheck is missing.
			if (!hasCheckBoxes || index < 0 || index >= _items.Count || (GetItemCheck == null && !isNew))
				return;
			var check = GetItemCheck != null ? GetItemCheck(_items[index]) : false;
			// State image 0 hides the box, 1 is unchecked and 2 is checked. It sits at bits 12–15,
			// so true gives 2 << 12 = 0x2000.
			uint image = check == null ? 0u : check.Value ? 2u : 1u;
			Quietly(() => SetState(index, image << 12, LVIS_STATEIMAGEMASK));
		}

		void RefreshChecks()
		{
			for (int i = 0; i < _items.Count; i++)
				RefreshCheck(i);
		}

		/// <summary>
		/// Shows the item again after it changed.
		/// </summary>
		public void UpdateItem(T item)
		{
			// Unknown items are ignored. The range i..i is redrawn, then the client area is
			// invalidated without erase so texts are asked for again.
			int i = _items.IndexOf(item);
			if (i < 0)
				return;
			RefreshCheck(i);
			SendMessage(LVM_REDRAWITEMS, (IntPtr)i, (IntPtr)i);
			Win32.InvalidateRect(Handle, IntPtr.Zero, false);
		}

		public void UpdateAllItems()
		{
			RefreshChecks();
			Win32.InvalidateRect(Handle, IntPtr.Zero, true);
		}

		public void EnsureVisible(int index)
		{
			if (index >= 0 && index < _items.Count)
				SendMessage(LVM_ENSUREVISIBLE, (IntPtr)index, IntPtr.Zero);
		}

		#endregion

		#region Selection

		void SetState(int index, uint state, uint mask)
		{
			// An index of -1 applies the state to every item.
			SendStruct(LVM_SETITEMSTATE, (IntPtr)index, new LVITEM { state = state, stateMask = mask });
		}

		public override bool GetIndexSelected(int index)
		{
			return (SendMessage(LVM_GETITEMSTATE, (IntPtr)index, (IntPtr)LVIS_SELECTED).ToInt32() & LVIS_SELECTED) != 0;
		}

		public override void SetIndexSelected(int index, bool selected)
		{
			// In single-select mode, all rows are cleared first so only one stays selected.
			if (!multiSelect && selected)
				Quietly(() => SetState(-1, 0, LVIS_SELECTED));
			Quietly(() => SetState(index, selected ? LVIS_SELECTED : 0, LVIS_SELECTED));
		}

		/// <summary>
		/// The focused item if it is selected, else the first selected one. Setting selects that
		/// item alone and focuses it.
		/// </summary>
		public override int SelectedIndex
		{
			get
			{
				// 0x1 asks for the focused item; starting from -1 searches from the top, and -1
				// comes back when none is found.
				int focused = SendMessage(LVM_GETNEXTITEM, (IntPtr)(-1), (IntPtr)0x1 /* LVNI_FOCUSED */).ToInt32();
				if (focused >= 0 && GetIndexSelected(focused))
					return focused;
				return SendMessage(LVM_GETNEXTITEM, (IntPtr)(-1), (IntPtr)LVNI_SELECTED).ToInt32();
			}
			set
			{
				// Quiet, so no selection event is raised. An out-of-range value such as -1 just
				// clears the selection.
				Quietly(() =>
				{
					SetState(-1, 0, LVIS_SELECTED);
					if (value >= 0 && value < _items.Count)
						SetState(value, LVIS_SELECTED | LVIS_FOCUSED, LVIS_SELECTED | LVIS_FOCUSED);
				});
			}
		}

		public override int SelectedCount
		{
			get { return SendMessage(LVM_GETSELECTEDCOUNT, IntPtr.Zero, IntPtr.Zero).ToInt32(); }
		}

		public override int[] SelectedIndices
		{
			get
			{
				var result = new List<int>();
				int i = -1;
				// Each call returns the next selected item after i. With 2 and 5 selected, the
				// loop goes -1→2, 2→5, 5→-1 and stops.
				while ((i = SendMessage(LVM_GETNEXTITEM, (IntPtr)i, (IntPtr)LVNI_SELECTED).ToInt32()) >= 0)
					result.Add(i);
				return result.ToArray();
			}
			set
			{
				Quietly(() =>
				{
					SetState(-1, 0, LVIS_SELECTED);
					if (value != null)
					{
						// In single-select mode, only the first index is used.
						foreach (var i in multiSelect ? value : value.Take(1))
						{
							if (i >= 0 && i < _items.Count)
								SetState(i, LVIS_SELECTED, LVIS_SELECTED);
						}
					}
				});
			}
		}

		public void SelectAll()
		{
			// The state is set quietly and then reported once directly; in single-select mode,
			// nothing happens.
			if (multiSelect)
			{
				Quietly(() => SetState(-1, LVIS_SELECTED, LVIS_SELECTED));
				OnSelectionChanged();
			}
		}

		/// <summary>
		/// Selection notifications come one per item; they are reported once, after the message.
		/// </summary>
		void PostSelectionChanged()
		{
			if (selectionPosted)
				return;
			selectionPosted = true;
			UIThread.Post(() =>
			{
				// Cleared before the handler runs, so selection changes made inside it can post
				// again.
				selectionPosted = false;
				OnSelectionChanged();
			});
		}

		#endregion

		#region Images and fonts

		void CreateImageList()
		{
			// The old list is detached from the control before it is destroyed, and the cache goes
			// with it. A new list is made only once a handle exists.
			if (imageList != IntPtr.Zero)
			{
				SendMessage(LVM_SETIMAGELIST, (IntPtr)1, IntPtr.Zero);
				ImageList_Destroy(imageList);
				imageList = IntPtr.Zero;
			}
			imageIndices.Clear();
			if (!hasImages || Handle == IntPtr.Zero)
				return;
			// Icons are 16 px scaled, so 24 at scale 1.5. The list starts with room for 8 and
			// grows by 8.
			int size = (int)Math.Round(16 * PixelScale);
			imageList = ImageList_Create(size, size, 0x20 /* ILC_COLOR32 */, 8, 8);
			SendMessage(LVM_SETIMAGELIST, (IntPtr)1 /* LVSIL_SMALL */, imageList);
		}

		int ImageIndex(T item)
		{
			// I_IMAGENONE is returned when images are off, GetImage is missing or returns null, or
			// there is no image list.
			var image = hasImages && GetImage != null ? GetImage(item) : null;
			if (image == null || imageList == IntPtr.Zero)
				return I_IMAGENONE;
			int index;
			if (imageIndices.TryGetValue(image, out index))
				return index;
			int size = (int)Math.Round(16 * PixelScale);
			var hbm = NativeBitmap.FromBitmap(image.GetBitmap(PixelScale), size, size);
			index = ImageList_Add(imageList, hbm, IntPtr.Zero);
			// The GDI bitmap is deleted right after the add because the image list keeps its own
			// copy.
			NativeBitmap.DeleteObject(hbm);
			imageIndices[image] = index;
			return index;
		}

		IntPtr BoldFont()
		{
			// The font is rebuilt whenever PixelScale differs from the scale it was made for.
			if (boldFont == IntPtr.Zero || boldFontScale != PixelScale)
			{
				boldFontScale = PixelScale;
				boldFont = new Font(Font.FamilyName, Font.Size, true).HandleAtScale(boldFontScale, true);
			}
			return boldFont;
		}

		protected override void OnScaleChanged()
		{
			base.OnScaleChanged();
			// Rebuilds the image list at the new icon size and reapplies every column so its pixel
			// width follows the scale.
			CreateImageList();
			for (int i = 0; i < columns.Count; i++)
				SetColumn(i, LVM_SETCOLUMNW);
		}

		#endregion

		public override Size SizeToFit(Size size)
		{
			// The width is the column widths plus 4, at least 120; the height is six standard
			// rows. The size argument is not used.
			return new Size(Math.Max(120, columns.Sum(c => c.Width) + 4), StandardHeight * 6);
		}

		protected override void OnLayout(Rectangle newPosition)
		{
			base.OnLayout(newPosition);
			FitStretchColumn();
		}

		static void SendStruct<S>(IntPtr hwnd, uint message, IntPtr wParam, S value) where S : struct
		{
			// Copies the struct into a fresh unmanaged block, so fDeleteOld is false, and frees it
			// after the synchronous send. Anything the control writes back is dropped.
			var p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(S)));
			try
			{
				Marshal.StructureToPtr(value, p, false);
				Win32.SendMessage(hwnd, message, wParam, p);
			}
			finally
			{
				Marshal.FreeHGlobal(p);
			}
		}

		void SendStruct<S>(uint message, IntPtr wParam, S value) where S : struct
		{
			// Does nothing before the native window exists.
			if (Handle != IntPtr.Zero)
				SendStruct(Handle, message, wParam, value);
		}

		void OnGetDispInfo(IntPtr lParam)
		{
			var info = Marshal.PtrToStructure<NMLVDISPINFO>(lParam);
			int index = info.item.iItem;
			if (index < 0 || index >= _items.Count)
				return;
			var item = _items[index];
			if ((info.item.mask & LVIF_TEXT) != 0 && info.item.pszText != IntPtr.Zero && info.item.cchTextMax > 0)
			{
				int sub = info.item.iSubItem;
				// A sub-item maps to its column's data Index, or to itself past the known columns.
				// Without FormatItem, column 0 shows ToString() and the others stay empty.
				int dataColumn = sub < columns.Count ? columns[sub].Index : sub;
				var text = FormatItem != null ? FormatItem(item, dataColumn) : (sub == 0 && item != null ? item.ToString() : null);
				text = text ?? string.Empty;
				// Truncates to fit the buffer with its terminator; cchTextMax 5 turns "Hello!"
				// into "Hell" plus the null.
				if (text.Length >= info.item.cchTextMax)
					text = text.Substring(0, info.item.cchTextMax - 1);
				var chars = (text + "\0").ToCharArray();
				Marshal.Copy(chars, 0, info.item.pszText, chars.Length);
			}
			if ((info.item.mask & LVIF_IMAGE) != 0)
				info.item.iImage = ImageIndex(item);
			if ((info.item.mask & LVIF_INDENT) != 0)
				info.item.iIndent = GetIndent != null ? GetIndent(item) : 0;
			// Writes the struct back so the image and indent reach the control; the text was
			// already copied into its buffer.
			Marshal.StructureToPtr(info, lParam, false);
		}

		IntPtr OnNotify(IntPtr lParam)
		{
			var hdr = Marshal.PtrToStructure<Win32.NMHDR>(lParam);
			switch (hdr.code)
			{
				case LVN_GETDISPINFOW:
					OnGetDispInfo(lParam);
					break;

				case LVN_ITEMCHANGED:
				{
					var n = Marshal.PtrToStructure<ListViewItemNotification>(lParam);
					// Handles only state changes for valid rows, and only when they were not
					// caused by a quiet call.
					if ((n.ChangedFlags & LVIF_STATE) == 0 || quiet > 0 || n.ItemIndex < 0 || n.ItemIndex >= _items.Count)
						break;
					var changed = n.NewState ^ n.OldState;
					// A state image going from 0 is the box appearing, not the user ticking it.
					if ((changed & LVIS_STATEIMAGEMASK) != 0 && (n.OldState & LVIS_STATEIMAGEMASK) != 0 && (n.NewState & LVIS_STATEIMAGEMASK) != 0)
					{
						var item = _items[n.ItemIndex];
						// State image 2 means checked.
						SetItemCheck?.Invoke(item, (n.NewState & LVIS_STATEIMAGEMASK) >> 12 == 2);
						// The model decides: show what it now says.
						PostedCallback.Invoke(() => RefreshCheck(_items.IndexOf(item)));
					}
					if ((changed & LVIS_SELECTED) != 0)
						PostSelectionChanged();
					break;
				}

				case NM_DBLCLK:
					OnDoubleClick();
					break;

				case NM_CUSTOMDRAW:
				{
					if (GetIsBold == null)
						return IntPtr.Zero;
					var cd = Marshal.PtrToStructure<ListViewRectNotification>(lParam);
					// At prepaint, asks for a notification per item; Reserved is read as the item
					// index and ItemData as the device context to select the font into.
					if (cd.Flags == CDDS_PREPAINT)
						return (IntPtr)CDRF_NOTIFYITEMDRAW;
					int index = (int)cd.Reserved.ToInt64();
					if (cd.Flags == CDDS_ITEMPREPAINT && index >= 0 && index < _items.Count && GetIsBold(_items[index]))
					{
						Win32.SelectObject(cd.ItemData, BoldFont());
						// Tells the control a new font was selected for this row.
						return (IntPtr)CDRF_NEWFONT;
					}
					return IntPtr.Zero;
				}
			}
			return IntPtr.Zero;
		}

		protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam)
		{
			switch (message)
			{
				case WM_NOTIFY_REFLECTED:
					return OnNotify(lParam);

				case Win32.WM_KEYDOWN:
					// When the handler returns false, zero is returned and the key never reaches
					// the base procedure.
					if (KeyDown != null && !KeyDown(wParam.ToInt32()))
						return IntPtr.Zero;
					break;

				case Win32.WM_CHAR:
					if (KeyChar != null && !KeyChar((char)wParam.ToInt32()))
						return IntPtr.Zero;
					break;

				case WM_CONTEXTMENU:
				{
					var menu = ProvideContextMenu != null ? ProvideContextMenu() : null;
					var window = Form != null ? Form.Window : null;
					if (menu == null || window == null)
						break;
					// The menu opens at the cursor, converted to the form window's client
					// coordinates. Without a menu or window, the message goes to the base
					// procedure.
					var pt = window.ScreenNativeToClient(Cursor.NativePosition);
					menu.TrackPopup(window, pt, null, PointerKind.Mouse);
					return IntPtr.Zero;
				}
			}
			return base.WndProc(message, wParam, lParam);
		}

		protected override void Dispose(bool disposing)
		{
			// Updaters are detached first so columns stop calling into this view; the image list
			// is destroyed after the base dispose.
			foreach (var c in columns)
				c.Updater = null;
			base.Dispose(disposing);
			if (imageList != IntPtr.Zero)
			{
				ImageList_Destroy(imageList);
				imageList = IntPtr.Zero;
			}
		}
	}
}
