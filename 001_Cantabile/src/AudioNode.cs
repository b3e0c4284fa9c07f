using System;

/// <summary>
/// An object of the native audio graph that audio can be taken from: its native node handle and
/// its channel count.
/// </summary>
public interface AudioNode
{
    IntPtr __n19e47021c51335edb26b5c1f();

    int GetChannelCount();

    IntPtr GetNativeHandle() => __n19e47021c51335edb26b5c1f();
}
