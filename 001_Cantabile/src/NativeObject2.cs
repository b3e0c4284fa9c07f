/*
 * Wraps a native pointer passed to the base class, returns MakeArgument(0) as the native handle,
 * and keeps one attachable resource whose Attach result is passed to MakeArgument(1).
 */
using System;

public sealed class NativeObject2 : NativeObject, IHandleProvider
{
    private object _ctx;
    private IAttachable _disposableUiReference;

    public NativeObject2(object ctx, IntPtr pub) : base(pub)
    {
        _ctx = ctx;
    }

    IntPtr IHandleProvider.GetNativeHandle()
    {
        return MakeArgument(0);
    }

    public IAttachable GetNativeResource()
    {
        return _disposableUiReference;
    }

    public void SetNativeResource(IAttachable value)
    {
        // The old resource is detached before the new one is stored, so at most one stays
        // attached; a null value passes IntPtr.Zero to MakeArgument instead of attaching.
        if (_disposableUiReference != null)
            _disposableUiReference.Detach();
        _disposableUiReference = value;
        MakeArgument(1, _disposableUiReference == null ? IntPtr.Zero : _disposableUiReference.Attach(this));
    }
}
