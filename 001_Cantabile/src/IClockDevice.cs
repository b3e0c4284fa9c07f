using System;

/// <summary>
/// A MIDI clock device that a SlotNode drives: its native handle and the slot it belongs to.
/// </summary>
public interface IClockDevice
{
    IntPtr GetNativeHandle();

    SlotNode GetOwner();

    void SetOwner(SlotNode owner);
}
