using System;

/// <summary>
/// An object of the native audio graph that audio can be taken from: its native node handle and
/// its channel count.
/// </summary>
public interface AudioNode
{
    IntPtr GetNativeHandle();

    int GetChannelCount();
}
