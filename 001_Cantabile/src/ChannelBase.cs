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

    ChannelGroup __n11ea04a83396dca5cb449482() => GetMidiFilter();

    List<string> __n7114a508f296542e0bdf903e(object context) => ReadMidiDevices(context);

    void __nbb4e5007a53029b001d968fd(object context, List<string> devices) => WriteMidiDevices(context, devices);
}
