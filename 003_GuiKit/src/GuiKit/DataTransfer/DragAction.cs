using System;

namespace GuiKit.DataTransfer
{
    /// <summary>
    /// What a drop would do; the values are the OLE DROPEFFECT bits.
    /// </summary>
    [Flags]
    public enum DragAction
    {
        None = 0,
        Copy = 1,
        Move = 2,
        Link = 4,
    }
}
