using System;

/// <summary>
/// A managed wrapper that can hand out the handle of its native object.
/// </summary>
public interface IHandleProvider
{
    IntPtr __n19e47021c51335edb26b5c1f();
}
