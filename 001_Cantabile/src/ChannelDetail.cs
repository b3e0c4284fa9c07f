using System.Runtime.InteropServices;

/// <summary>
/// A plug-in MIDI port, from CoreInterop.Plugin_GetMidiPortInfo. gcf is the port name as well.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ChannelDetail
{
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Name;

    public string gcf => Name;
}
