using System.Collections.Generic;

/// <summary>
/// A MIDI port as the port list editor (ChannelListPanel) edits it: name, aliases, flags, channel
/// mask, devices and filter. IsDeviceRackType tells input ports from output ports.
/// </summary>
public interface ChannelBase
{
    string Name { get; set; }

    bool Enabled { get; set; }

    bool Default { get => false; set { } }

    string Aliases { get => null; set { } }

    bool IsDeviceRackType();

    ushort GetChannelMask();

    void SetChannelMask(ushort mask);

    ChannelGroup GetMidiFilter();

    // The devices the port is bound to, for the given device kind
    List<string> ReadMidiDevices(object context) => null;

    void WriteMidiDevices(object context, List<string> devices)
    {
    }
}
