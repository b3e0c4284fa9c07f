/*
 * Wraps a native grid-size item and mirrors its width, height and range into native arguments 0
 * and 1 whenever they change, then tells the link that the transport changed. Each setter compares
 * against the cached fields first, so setting a value it already holds sends no native update and
 * raises no event.
 */
using System;

internal sealed class GridSizeControl : LinkedItemHost
{
    private int width;
    private int height;
    private int range;

    public GridSizeControl()
        : base(CoreInterop.Interop_Construct(HandleKind.GridSize, IntPtr.Zero))
    {
        // The fields start at zero, so these calls always differ from them and push the defaults
        // 4x4 and 120 to the native side.
        SetSize(4, 4);
        SetRange(120);
        GetLink().SetLabel("Grid Size");
    }

    public int GetWidth()
    {
        return width;
    }

    /// <summary>
    /// Changing one dimension resends the whole packed pair.
    /// </summary>
    public void SetWidth(int value)
    {
        SetSize(value, height);
    }

    public int GetHeight()
    {
        return height;
    }

    public void SetHeight(int value)
    {
        SetSize(width, value);
    }

    public void SetSize(int newWidth, int newHeight)
    {
        if (width != newWidth || height != newHeight)
        {
            width = newWidth;
            height = newHeight;
            // Width goes in the upper 16 bits and height in the lower 16, so 4x4 packs to (4 <<
            // 16) | 4 = 262148; height is masked to 16 bits, while width is shifted as is.
            MakeArgument(0, (newWidth << 16) | (newHeight & 0xFFFF));
            if (GetLink() != null)
                GetLink().RaiseTransportChanged();
        }
    }

    public int GetRange()
    {
        return range;
    }

    public void SetRange(int value)
    {
        if (range != value)
        {
            range = value;
            MakeArgument(1, range);
            if (GetLink() != null)
                GetLink().RaiseTransportChanged();
        }
    }
}
