using System.Runtime.InteropServices;

/// <summary>
/// A plug-in audio bus, from CoreInterop.Plugin_GetAudioPortInfo: its name, first channel, channel
/// count and speaker arrangement mask.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct ParameterInfo2
{
    [MarshalAs(UnmanagedType.LPWStr)]
    public string Name;
    public int ChannelStart;
    public int ChannelCount;
    public SpeakerArrangements SpeakerArrangement;
}
