/*
 * Mirrors the item collection in a native list box: callbacks on the collection turn each add,
 * remove and move into string insert and delete messages at the same index. The selection members
 * map onto single-selection messages or, in multi-select mode, the per-item selection messages of
 * an extended-selection list box. Selection change and double-click notifications come back as
 * reflected command messages and call OnSelectionChanged and OnDoubleClick.
 */
using System;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;

namespace GuiKit.Forms {
    /// <summary>
    /// A native list box mirroring the item collection as formatted strings, with single or
    /// extended (shift/ctrl) selection.
    /// </summary>
    public class ListBoxBase<T> : ListControl<T> {
        /// <summary>
        /// Reflected messages arrive at this offset added to the original message number.
        /// </summary>
        const uint ReflectedMessageOffset = 0x1C00;
        /// <summary>
        /// Error value returned by list box messages, such as LB_GETSELCOUNT on a single-selection
        /// box.
        /// </summary>
        const int LB_ERR = -1;
        const uint LB_INSERTSTRING = 0x0181;
        const uint LB_DELETESTRING = 0x0182;
        const uint LB_SETSEL = 0x0185;
        const uint LB_SETCURSEL = 0x0186;
        const uint LB_GETSEL = 0x0187;
        const uint LB_GETCURSEL = 0x0188;
        const uint LB_GETSELCOUNT = 0x0190;
        const uint LB_GETSELITEMS = 0x0191;
        const uint LB_SETCARETINDEX = 0x019E;
        const uint LB_GETCARETINDEX = 0x019F;
        const uint LBS_EXTENDEDSEL = 0x0800;
        const int LBN_SELCHANGE = 1;
        const int LBN_DBLCLK = 2;

        bool multiSelect;

        public Func<T, string> FormatItem;

        /// <summary>
        /// Owner-drawn subclasses create their own native list box.
        /// </summary>
        public ListBoxBase(bool multiSelect) {
            this.multiSelect = multiSelect;
            if (!IsOwnerDrawEnabled()) {
                CreateListBox();
            }
            // The callbacks keep the native strings index-for-index with _items; removal passes
            // only the index.
            _items.onItemAdded = (i, item) => InsertString(i, item);
            _items.onItemRemoved = (i, item) => SendMessageR(LB_DELETESTRING, i);
            // A move deletes the old row and inserts whatever _items now holds at the target
            // index.
            _items.onItemMoved = (from, to) => {
                SendMessageR(LB_DELETESTRING, from);
                InsertString(to, _items[to]);
            };
        }

        void CreateListBox() {
            // LBS_NOTIFY makes the box send the selection and double-click notifications;
            // LBS_NOINTEGRALHEIGHT lets it take any height instead of whole rows.
            CreateNative("LISTBOX", Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_VSCROLL | Win32.WS_GROUP | Win32.WS_TABSTOP | Win32.LBS_NOTIFY | Win32.LBS_HASSTRINGS | Win32.LBS_NOINTEGRALHEIGHT | (multiSelect ? LBS_EXTENDEDSEL : 0), Win32.WS_EX_CLIENTEDGE);
        }

        public virtual string OnFormatItem(T item) {
            if (FormatItem != null) {
                return FormatItem(item);
            }
            // Without FormatItem a null item shows as an empty row.
            return item == null ? string.Empty : item.ToString();
        }

        void InsertString(int index, T item) {
            // A null formatted string is sent as an empty row.
            Win32.SendMessageW(Handle, LB_INSERTSTRING, (IntPtr)index, OnFormatItem(item) ?? string.Empty);
        }

        int SendMessageR(uint message, int wParam = 0, int lParam = 0) {
            return SendMessage(message, (IntPtr)wParam, (IntPtr)lParam).ToInt32();
        }

        /// <summary>
        /// The style bit cannot change on a live list box, so switching recreates it with the
        /// current items.
        /// </summary>
        public override bool MultiSelect {
            get => multiSelect;
            set {
                if (multiSelect == value)
                    return;
                multiSelect = value;
                // A recreated box starts empty, so all current items are inserted again.
                if (!IsOwnerDrawEnabled()) {
                    CreateListBox();
                    for (int i = 0; i < _items.Count; i++)
                        InsertString(i, _items[i]);
                }
            }
        }

        /// <summary>
        /// In multi-select mode: the caret item if selected, otherwise the first selected item.
        /// Setting it selects that item alone.
        /// </summary>
        public override int SelectedIndex {
            get {
                if (!MultiSelect)
                    return SendMessageR(LB_GETCURSEL);
                // The caret is only returned if it is itself selected; otherwise the first
                // selected index, or -1.
                var caret = SendMessageR(LB_GETCARETINDEX);
                if (caret >= 0 && GetIndexSelected(caret))
                    return caret;
                var selected = SelectedIndices;
                return selected.Length > 0 ? selected[0] : -1;
            }
            set {
                if (!MultiSelect) {
                    SendMessageR(LB_SETCURSEL, value);
                    return;
                }
                // Index -1 applies LB_SETSEL to every item, so this clears the whole selection
                // first.
                SendMessageR(LB_SETSEL, 0, -1);
                if (value >= 0) {
                    SendMessageR(LB_SETSEL, 1, value);
                    // Moving the caret makes the getter return this item.
                    SendMessageR(LB_SETCARETINDEX, value);
                }
            }
        }

        public override bool GetIndexSelected(int index) {
            // LB_GETSEL gives a positive value for selected, 0 for not, and LB_ERR for a bad
            // index, which also reads as false.
            return SendMessageR(LB_GETSEL, index) > 0;
        }

        public override void SetIndexSelected(int index, bool selected) {
            if (MultiSelect) {
                SendMessageR(LB_SETSEL, selected ? 1 : 0, index);
            } else if (selected) {
                SendMessageR(LB_SETCURSEL, index);
            } else if (SelectedIndex == index) {
                SendMessageR(LB_SETCURSEL, -1);
            }
        }

        public override int SelectedCount {
            get {
                if (!MultiSelect)
                    return SelectedIndex >= 0 ? 1 : 0;
                var count = SendMessageR(LB_GETSELCOUNT);
                // A failed count reads as no selection.
                return count == LB_ERR ? 0 : count;
            }
        }

        public override int[] SelectedIndices {
            get {
                if (!MultiSelect) {
                    var index = SelectedIndex;
                    return index >= 0 ? new int[] { index } : new int[0];
                }
                var count = SelectedCount;
                var result = new int[count];
                if (count > 0) {
                    // The buffer holds count ints (3 selected items need 12 bytes); LB_GETSELITEMS
                    // returns how many it wrote, and Math.Max keeps an error result from copying a
                    // negative length.
                    var buffer = Marshal.AllocHGlobal(count * sizeof(int));
                    try {
                        count = SendMessage(LB_GETSELITEMS, (IntPtr)count, buffer).ToInt32();
                        Marshal.Copy(buffer, result, 0, Math.Max(0, count));
                    }
                    finally {
                        Marshal.FreeHGlobal(buffer);
                    }
                }
                return result;
            }
            set {
                if (!MultiSelect) {
                    SelectedIndex = value != null && value.Length > 0 ? value[0] : -1;
                    return;
                }
                // Clears everything, then selects each given index; in single mode only the first
                // index counts.
                SendMessageR(LB_SETSEL, 0, -1);
                if (value != null) {
                    foreach (var i in value)
                        SendMessageR(LB_SETSEL, 1, i);
                }
            }
        }

        public override Size SizeToFit(Size size) {
            // Default size: 120 wide and four standard rows tall.
            return new Size(120, StandardHeight * 4);
        }

        protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam) {
            if (message == ReflectedMessageOffset + Win32.WM_COMMAND) {
                // The high word of wParam is the notification code.
                var notify = wParam.ToInt32() >> 16;
                if (notify == LBN_SELCHANGE) {
                    OnSelectionChanged();
                }
                else if (notify == LBN_DBLCLK) {
                    OnDoubleClick();
                }
            }
            return base.WndProc(message, wParam, lParam);
        }
    }
}
