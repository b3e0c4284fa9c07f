/*
 * Wraps a native handle built as HandleKind.DriverSession and tracks one open flag. Open must
 * succeed before Attach. Attach and ReadResult clear the flag when their native call returns
 * IntPtr.Zero, so the session has to be opened again after such a failure.
 */
using GuiKit;
using System;

internal sealed class DriverSession : NativeObject
{
    bool _isOpen;

    public DriverSession()
        : base(CoreInterop.Interop_Construct(HandleKind.DriverSession, IntPtr.Zero))
    {
        _isOpen = false;
    }

    public bool IsOpen() => _isOpen;

    public void Open(string driver)
    {
        // A second Open throws instead of reconnecting, so Close must come first.
        if (_isOpen)
            throw new InvalidOperationException(StringTable2.Get(-1952101555));

        // Connect
        if (MakeArgument(0, driver) == IntPtr.Zero)
        {
            throw new InvalidOperationException(StringTable2.Get(-1952101520));
        }

        // Mark as connected
        _isOpen = true;
    }

    public void Close()
    {
        // Closing a session that isn't open does nothing.
        if (_isOpen)
        {
            MakeArgument(1);
            _isOpen = false;
        }
    }

    void CheckConnected()
    {
        if (!_isOpen)
            throw new InvalidOperationException(StringTable2.Get(-1952101609));
    }

    public void Attach(string assignedChannel)
    {
        CheckConnected();

        if (MakeArgument(2, assignedChannel) == IntPtr.Zero)
        {
            _isOpen = false;
            throw new InvalidOperationException(StringTable2.Get(-1952101570));
        }
    }

    public void AttachWithSuffix(string s)
    {
        // For example, "Main" becomes "Main_TEST".
        Attach(s + "_TEST");
    }

    /// <summary>
    /// Unlike Attach, this method has no CheckConnected guard.
    /// </summary>
    public string ReadResult()
    {
        if (MakeArgument(3) == IntPtr.Zero)
        {
            _isOpen = false;
            throw new InvalidOperationException(StringTable2.Get(-1952101425));
        }

        return GetStringOption(4, 0);
    }

}
