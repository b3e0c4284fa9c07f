/*
 * Wraps a native drop-down-list combo box as a single-selection ListControl. Items added to or
 * removed from _items are mirrored into the native list through callbacks, using OnFormatItem for
 * each item's text. The native control itself holds the selection, read with CB_GETCURSEL and set
 * with CB_SETCURSEL. Selection changes reach OnSelectionChanged through the reflected WM_COMMAND.
 * Multi-select members either report one selection or throw.
 */
using GuiKit.WinInterop;
using System;

namespace GuiKit.Forms {
    public class ComboBox<T> : ListControl<T> {
        const uint ReflectedMessageOffset = 0x1C00;

        public Func<T, string> FormatItem;

        public ComboBox() {
            CreateNative(SystemWindowClass.ComboBox, Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_VSCROLL | Win32.WS_GROUP | Win32.WS_TABSTOP | Win32.CBS_DROPDOWNLIST, Win32.WS_EX_CLIENTEDGE);

            _items.onItemAdded = OnItemAdded;
            // Removal needs only the position, so the removed item is dropped.
            _items.onItemRemoved = (i, t) => OnItemRemoved(i);
        }
        /// <summary>
        /// FormatItem, when set, takes precedence over the item's own ToString.
        /// </summary>
        public virtual string OnFormatItem(T item) {
            if (FormatItem != null) {
                return FormatItem(item);
            }
            else {
                return item.ToString();
            }
        }

        public override int SelectedIndex {
            get => SelectedIndex_get();
            set => SelectedIndex_set(value);
        }

        public override bool GetIndexSelected(int index) {
            throw new InvalidOperationException();
        }
        public override void SetIndexSelected(int index, bool selected) {
            throw new InvalidOperationException();
        }
        public override bool MultiSelect { get => false; set => throw new InvalidOperationException("ComboBox does not support multi-select"); }
        /// <summary>
        /// CB_GETCURSEL gives -1 when nothing is selected, which counts as zero selected items.
        /// </summary>
        public override int SelectedCount => SelectedIndex >= 0 ? 1 : 0;
        public override int[] SelectedIndices {
            get {
                if (SelectedIndex < 0) {
                    return new int[] { };
                }
                else {
                    return new int[] { SelectedIndex };
                }
            }
            set => throw new InvalidOperationException();
        }

        public override Size SizeToFit(Size size) {
            // The requested size is ignored, so the width is always 120 with the standard height.
            return new Size(120, StandardHeight);
        }

        void SendMessage(uint message, int wParam, string lParam) {
            var result = ((IntPtr)Win32.SendMessageW(Handle, message, (IntPtr)wParam, lParam)).ToInt32();
        }
        void SendMessage(uint message, int wParam) {
            SendMessage(message, (IntPtr)wParam, IntPtr.Zero);
        }
        int SendMessageR(uint message, int wParam = 0) {
            return ((IntPtr)SendMessage(message, (IntPtr)wParam, IntPtr.Zero)).ToInt32();
        }
        int SelectedIndex_get() {
            return SendMessageR(Win32.CB_GETCURSEL);
        }
        void SelectedIndex_set(int value) {
            SendMessage(Win32.CB_SETCURSEL, value);
        }

        protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam) {
            if (message == ReflectedMessageOffset + Win32.WM_COMMAND) {
                // The notification code is in the high word of wParam. For a value of 0x00010005
                // it is 1, and the low word (the control id) is discarded.
                var notify = wParam.ToInt32() >> 16;
                if (notify == Win32.CBN_SELCHANGE) {
                    OnSelectionChanged();
                }
            }

            return base.WndProc(message, wParam, lParam);
        }
        void OnItemAdded(int index, T item) {
            // Inserts at the same index as in _items so both lists stay in the same order. A null
            // formatted string is sent as an empty string.
            SendMessage(Win32.CB_INSERTSTRING, index, OnFormatItem(item) ?? string.Empty);
        }
        void OnItemRemoved(int index) {
            SendMessage(Win32.CB_DELETESTRING, index);
        }
    }
}
