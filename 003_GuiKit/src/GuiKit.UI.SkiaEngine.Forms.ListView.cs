/*
 * Interop layouts for list-view notification payloads, plus a contract for pushing column changes
 * to the control.
 */
using GuiKit.Forms;
using static GuiKit.WinInterop.Win32;
using static GuiKit.WinInterop.Win32.CommCtrl;
using GuiKit.Debug;
using static GuiKit.WinInterop.Win32.CommCtrl;
using static GuiKit.WinInterop.Win32.User32;
using static GuiKit.WinInterop.Win32.GDI32;
using System;

internal struct ListViewRectNotification
{
    /// <summary>
    /// The NMHDR header comes first, so a notification header pointer can be read as this struct;
    /// field order must match the native layout.
    /// </summary>
    public NMHDR Header;
    public uint Flags;
    public IntPtr ItemData;
    public RECT Bounds;
    public IntPtr Reserved;
    public uint Code;
    public IntPtr Extra;
}

internal struct ListViewItemNotification
{
    public NMHDR Header;
    public int ItemIndex;
    public int SubItemIndex;
    public uint NewState;
    public uint OldState;
    public uint ChangedFlags;
    public POINT ActionPoint;
    public IntPtr LParam;
}

internal interface IColumnUpdater
{
    /// <summary>
    /// The redraw flag controls whether the control repaints after the update.
    /// </summary>
    void UpdateColumn(ListViewColumn column, bool redraw);
}
