using System.Runtime.InteropServices;

/// <summary>
/// Callback the native engine calls with each MIDI controller event of a hook or route.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void ControllerHandlerDelegate(MidiControllerEventInfo info);
