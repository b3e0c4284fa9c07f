/*
 * Reads typed data out of a COM data object. A format name is mapped to a clipboard format id, the
 * matching global-memory block is copied into a byte array, and a parser chosen by the requested
 * type turns those bytes into an object. QueryFormat checks availability with the same format
 * description, and Dispose releases the wrapped COM object once.
 */
using System;
using GuiKit.DataTransfer;
using GuiKit.WinInterop;

internal sealed class DataObjectBundle : IDataBundle, IDisposable
{
    private System.Runtime.InteropServices.ComTypes.IDataObject m_object;

    public DataObjectBundle(System.Runtime.InteropServices.ComTypes.IDataObject data)
    {
        m_object = data;
    }

    public bool QueryFormat(string format)
    {
        System.Runtime.InteropServices.ComTypes.FORMATETC fmt = new System.Runtime.InteropServices.ComTypes.FORMATETC();
        fmt.cfFormat = (short)ClipboardFormats.GetClipboardFormatId(format);
        fmt.dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT;
        // lindex -1 and a null target device ask for the whole content, delivered in an HGLOBAL.
        fmt.lindex = -1;
        fmt.ptd = IntPtr.Zero;
        fmt.tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL;
        // QueryGetData returns S_OK, which is zero, only when the object can supply this format.
        return m_object.QueryGetData(ref fmt) == 0;
    }

    public object GetData(Type type, string format)
    {
        byte[] data;
        System.Runtime.InteropServices.ComTypes.STGMEDIUM medium;
        IDataParser parser = DataFormats.FindParser(type);

        System.Runtime.InteropServices.ComTypes.FORMATETC fmt = new System.Runtime.InteropServices.ComTypes.FORMATETC();
        fmt.cfFormat = (short)ClipboardFormats.GetClipboardFormatId(format);
        fmt.dwAspect = System.Runtime.InteropServices.ComTypes.DVASPECT.DVASPECT_CONTENT;
        fmt.lindex = -1;
        fmt.ptd = IntPtr.Zero;
        fmt.tymed = System.Runtime.InteropServices.ComTypes.TYMED.TYMED_HGLOBAL;

        medium = new System.Runtime.InteropServices.ComTypes.STGMEDIUM();
        m_object.GetData(ref fmt, out medium);

        // The block is copied out while locked and the medium is released before parsing, so the
        // parser only receives managed bytes.
        UIntPtr size = Win32.GlobalSize(medium.unionmember);
        data = new byte[size.ToUInt32()];
        IntPtr dataPtr = Win32.GlobalLock(medium.unionmember);
        System.Runtime.InteropServices.Marshal.Copy(dataPtr, data, 0, data.Length);
        Win32.GlobalUnlock(medium.unionmember);
        Win32.ReleaseStgMedium(ref medium);

        return parser.Parse(data, format);
    }

    public void Dispose()
    {
        if (m_object != null)
        {
            System.Runtime.InteropServices.Marshal.ReleaseComObject(m_object);
            m_object = null;
        }
    }
}
