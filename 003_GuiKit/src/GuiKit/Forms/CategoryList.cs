/*
 * Draws a bold-font owner-drawn list box where each row is painted by hand: selected rows get a
 * vertical gradient and white text, the rest use the system window colours. Row height is 28 units
 * scaled by WindowScale and FormsScale. The first height comes through the measure-item hook,
 * which is in place only while the native window is created. Later scale changes apply it through
 * LB_SETITEMHEIGHT. A control id is taken from IdAllocator at creation and given back on dispose.
 */
using GuiKit.WinInterop;
using System;

namespace GuiKit.Forms {
    public class CategoryList<T> : ListBox<T>, GuiKit.WinInterop.IMeasureItemHook {
        const uint ReflectedMessageOffset = 0x1C00;

        public CategoryList() {
            Font = SystemMetrics.BoldSystemFont;

            // The hook must be registered before CreateNative, because a fixed owner-draw list box
            // asks its item height while it is being created.
            MessageReflection.RegisterMeasureItemHook(this);
            CreateNative("LISTBOX", Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_VSCROLL | Win32.WS_GROUP | Win32.WS_TABSTOP | Win32.LBS_NOTIFY | Win32.LBS_OWNERDRAWFIXED | Win32.LBS_HASSTRINGS | Win32.LBS_NOINTEGRALHEIGHT, Win32.WS_EX_CLIENTEDGE);
            uint tag = (uint)IdAllocator.Allocate(this);
            Win32.SetWindowLong(Handle, Win32.GWL_ID, tag);

            MessageReflection.RegisterMeasureItemHook(null);
        }

        internal override bool IsOwnerDrawEnabled() {
            return true;
        }

        protected override void Dispose(bool disposing) {
            // Reads back the id stored under GWL_ID at construction, so the id revoked is the one
            // allocated.
            IdAllocator.Revoke((short)Win32.GetDlgCtrlID(Handle));
            base.Dispose(disposing);
        }

        protected override IntPtr WndProc(uint message, IntPtr wParam, IntPtr lParam) {
            // Messages forwarded from the parent arrive as the original message number plus
            // ReflectedMessageOffset.
            if (message == ReflectedMessageOffset + Win32.WM_DRAWITEM) {
                var draw = MarshalStruct.FromPointer<Win32.DRAWITEMSTRUCT>(lParam);
                bool focused;

                if ((draw.itemState & Win32.ODS_SELECTED) != 0) {
                    // A selected row keeps the orange gradient only while the list has keyboard
                    // focus, and turns grey otherwise.
                    focused = Win32.GetFocus() == this.Handle;
                    var c1 = focused ? 0xF58C05u : 0xA0A0A0u;
                    var c2 = focused ? 0xE65D01u : 0x808080u;
                    Win32.GradientFill(draw.hDC, ref draw.rcItem, c1, c2, true);
                    Win32.SetTextColor(draw.hDC, 0xffffff);
                }
                else {
                    Win32.FillRect(draw.hDC, ref draw.rcItem, Win32.GetSysColorBrush(Win32.COLOR_WINDOW));
                    Win32.SetTextColor(draw.hDC, Win32.GetSysColor(Win32.COLOR_WINDOWTEXT));
                }

                Win32.SetBkMode(draw.hDC, Win32.TRANSPARENT);
                // Shifts the text 5 pixels in from the row's left edge.
                draw.rcItem.Left += 5;

                // An itemID of uint.MaxValue marks no real item (an empty list), so only the
                // background is painted.
                if (draw.itemID != uint.MaxValue) {
                    var text = OnFormatItem(Items[(int)draw.itemID]);
                    Win32.DrawText(draw.hDC, text, text.Length, ref draw.rcItem, Win32.DT_VCENTER | Win32.DT_SINGLELINE | Win32.DT_NOPREFIX);
                }
            }
            else if (message == ReflectedMessageOffset + Win32.WM_MEASUREITEM) {
                MarshalStruct.FromPointer<Win32.MEASUREITEMSTRUCT>(lParam);
            }

            return base.WndProc(message, wParam, lParam);
        }

        void IMeasureItemHook.OnMeasureItem(ref Win32.MEASUREITEMSTRUCT info) {
            // For example, WindowScale 1.5 and FormsScale 1 give 28 × 1.5 × 1 = 42 pixels.
            info.itemHeight = (uint)(28 * WindowScale * SystemMetrics.FormsScale);
        }

        protected override void OnScaleChanged() {
            Win32.SendMessage(Handle, Win32.LB_SETITEMHEIGHT, IntPtr.Zero, (IntPtr)(long)(28 * WindowScale * SystemMetrics.FormsScale));
            base.OnScaleChanged();
        }
    }
}
