using System;

/// <summary>
/// A managed wrapper that can hand out the handle of its native object.
/// </summary>
public interface IHandleProvider
{
    IntPtr GetNativeHandle();
}
