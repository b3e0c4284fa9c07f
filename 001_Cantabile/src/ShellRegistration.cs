/*
 * Managed wrapper around a native shell-registration handle, created through the core interop at
 * construction. Each setter keeps its value in a field, so the getter can return it, and also
 * passes it to MakeArgument under a fixed slot number. Show, Hide and the query methods pass only
 * a slot number and read the native result. Text arriving from native code is passed through a
 * StringCallback to the managed text handler.
 */
using System;
using System.Runtime.InteropServices;

public sealed class ShellRegistration : NativeObject
{
    private string _title;
    private string _tooltip;
    private Action _clickHandler;
    private Action<string> _textHandler;
    private StringCallback _textCallback;

    [DllImport("CantabileCore", EntryPoint = "UpdateShellRegistry")]
    public static extern int UpdateShellRegistry(bool p0, bool p1, [MarshalAs(UnmanagedType.LPWStr)] string p2, [MarshalAs(UnmanagedType.LPWStr)] string p3, [MarshalAs(UnmanagedType.LPWStr)] string p4, [MarshalAs(UnmanagedType.LPWStr)] string p5, [MarshalAs(UnmanagedType.LPWStr)] string p6, [MarshalAs(UnmanagedType.LPWStr)] string p7, [MarshalAs(UnmanagedType.LPWStr)] string p8);

    public ShellRegistration()
        : base(CoreInterop.Interop_Construct(HandleKind.ShellRegistration, IntPtr.Zero))
    {
    }

    public string GetTitle()
    {
        return _title;
    }

    public void SetTitle(string title)
    {
        _title = title;
        MakeArgument(0, title);
    }

    public string GetTooltip()
    {
        return _tooltip;
    }

    public void SetTooltip(string tooltip)
    {
        _tooltip = tooltip;
        MakeArgument(1, tooltip);
    }

    public void Show()
    {
        MakeArgument(2);
    }

    public void Hide()
    {
        MakeArgument(3);
    }

    public bool IsVisible()
    {
        // A non-zero native result is reported as visible; IsRegistered reads its result the same
        // way.
        return MakeArgument(4) != IntPtr.Zero;
    }

    public Action GetClickHandler()
    {
        return _clickHandler;
    }

    public void SetClickHandler(Action handler)
    {
        _clickHandler = handler;
        MakeArgument(5, handler);
    }

    public Action<string> GetTextHandler()
    {
        return _textHandler;
    }

    public void SetTextHandler(Action<string> handler)
    {
        // Keeping the callback delegate in a field keeps it reachable for as long as this object
        // lives, and the handler itself is kept apart so it can be returned by GetTextHandler.
        _textCallback = new StringCallback(InvokeTextHandler);
        _textHandler = handler;
        MakeArgument(6, _textCallback);
    }

    public int RegisterFileType(string extension)
    {
        // The native result is returned as a plain integer status; UnregisterFileType returns its
        // result the same way.
        return MakeArgument(7, extension).ToInt32();
    }

    public int UnregisterFileType(string extension)
    {
        return MakeArgument(8, extension).ToInt32();
    }

    public bool IsRegistered()
    {
        return MakeArgument(9) != IntPtr.Zero;
    }

    /// <summary>
    /// Target of the stored StringCallback; it forwards the text to whichever handler was set last.
    /// </summary>
    private void InvokeTextHandler(string text)
    {
        _textHandler(text);
    }
}
