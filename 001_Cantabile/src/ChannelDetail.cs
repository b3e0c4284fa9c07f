using System.Runtime.InteropServices;

/// <summary>
/// A plug-in MIDI port, from CoreInterop.Plugin_GetMidiPortInfo.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ChannelDetail
{
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Name;
}
