using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit.WinInterop;

namespace GuiKit.Forms {
    /// <summary>
    /// Base of native controls that show a list of items: keeps the item collection and the
    /// selection API that combo boxes and list boxes share.
    /// </summary>
    public abstract class ListControl<T> : Control {
        const uint WM_SETREDRAW = 0x000B;

        protected ObservableList<T> _items = new ObservableList<T>();

        public Action SelectionChanged;
        public Action DoubleClick;

        public ObservableList<T> Items => _items;

        /// <summary>
        /// Replaces the items.
        /// </summary>
        public IEnumerable<T> LoadItems {
            set {
                _items.Clear();
                _items.AddRange(value);
            }
        }

        public abstract int SelectedIndex { get; set; }
        public abstract bool MultiSelect { get; set; }
        public abstract int SelectedCount { get; }
        public abstract int[] SelectedIndices { get; set; }
        public abstract bool GetIndexSelected(int index);
        public abstract void SetIndexSelected(int index, bool selected);

        /// <summary>
        /// The item at SelectedIndex, or default(T) when nothing is selected. Setting an item not in
        /// the list clears the selection.
        /// </summary>
        public T SelectedItem {
            get {
                var index = SelectedIndex;
                return index >= 0 && index < _items.Count ? _items[index] : default(T);
            }
            set {
                SelectedIndex = _items.IndexOf(value);
            }
        }

        /// <summary>
        /// Setting selects exactly the given items that are in the list.
        /// </summary>
        public IEnumerable<T> SelectedItems {
            get => SelectedIndices.Where(i => i >= 0 && i < _items.Count).Select(i => _items[i]).ToList();
            set => SelectedIndices = (value ?? Enumerable.Empty<T>()).Select(x => _items.IndexOf(x)).Where(i => i >= 0).Distinct().OrderBy(i => i).ToArray();
        }

        public virtual void OnSelectionChanged() {
            SelectionChanged?.Invoke();
        }

        public virtual void OnDoubleClick() {
            DoubleClick?.Invoke();
        }

        /// <summary>
        /// Shows the item at index again after it changed, keeping its selection.
        /// </summary>
        public void UpdateAtIndex(int index) {
            if (index < 0 || index >= _items.Count)
                return;
            var multi = MultiSelect;
            var selected = multi ? SelectedIndices : null;
            var current = SelectedIndex;
            StartUpdate();
            _items[index] = _items[index];
            if (multi)
                SelectedIndices = selected;
            else
                SelectedIndex = current;
            EndUpdate();
        }

        int updateCount;

        /// <summary>
        /// Stops the control repainting until the matching EndUpdate.
        /// </summary>
        public void StartUpdate() {
            if (updateCount++ == 0 && Handle != IntPtr.Zero)
                Win32.SendMessage(Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
        }

        public void EndUpdate() {
            if (--updateCount == 0 && Handle != IntPtr.Zero) {
                Win32.SendMessage(Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
                Win32.InvalidateRect(Handle, IntPtr.Zero, true);
            }
        }

        internal virtual bool IsOwnerDrawEnabled() {
            return false;
        }
    }
}
