using System;
using System.Runtime.InteropServices;

/// <summary>
/// One event of the native profiler stream (CoreInterop.GetProfileData): its kind, the
/// performance-counter ticks when it happened, and a value (context, node, depth or time)
/// plus a name for named frames.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct RawEvent
{
    public EventKind Kind;
    public ulong Ticks;
    public IntPtr Value;
    public IntPtr Name;
}

/// <summary>
/// Kind of a native profiler event.
/// </summary>
public enum EventKind
{
    Context,
    Depth,
    CycleStart,
    CycleEnd,
    BeginScope,
    EndScope,
    EnterFrame,
    LeaveFrame,
    Marker,
}
