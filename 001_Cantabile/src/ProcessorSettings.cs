using System;
using System.Runtime.InteropServices;
using Cantabile.Core;

/// <summary>
/// What a NativeProcessor needs to map MIDI values to a binding target on the audio thread; the
/// native side reads it through a pointer, so the layout is sequential.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct ProcessorSettings
{
    public int TargetId;
    public MidiControllerEventKind TargetEventKind;
    public int TargetParameter;
    public bool Inverted;
    public LatchMode LatchMode;
    public BindingMode Mode;
    public float SourceMin;
    public float SourceMax;
    public float TargetMin;
    public float TargetMax;
    public IntPtr Curve;
    public OutOfRangeMode OutOfRangeMode;
}
