using System;
using System.Runtime.InteropServices;

/// <summary>
/// A MIDI event as the native engine passes it. SysExData is a native blob (CoreInterop.BlobAlloc)
/// of SysExLength bytes, or zero.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct MidiEvent
{
    public uint Timestamp;
    public byte Status;
    public byte Data1;
    public byte Data2;
    public byte Data3;
    public uint SysExLength;
    public IntPtr SysExData;
}
