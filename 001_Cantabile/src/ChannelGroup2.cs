/*
 * Keeps a list of port assignment sets and turns them into a mixer channel group built from a
 * media player rack. SetSettings has to supply the rack before BuildOutput runs. BuildOutput
 * copies the rack's gain, pan and fade, adds one labelled container per assignment set, and
 * attaches the group to the rack's player host. ReleaseOutput undoes this, so it needs a prior
 * build.
 */
using System.Collections.Generic;
using System.Linq;

public sealed class ChannelGroup2 : MonitorItemBase, IChannelCollection
{
    private MediaPlayerRack _audioSettings;
    private MixerChannelGroup _bridgerMap;
    /// <summary>
    /// GetChannels, GetItems and SetItems all use this one list, so a change made through any of
    /// them shows up in the others.
    /// </summary>
    [Configurable("channels")] List<PortAssignmentSet> _MidiChannels = new List<PortAssignmentSet>();

    public ChannelGroup2()
    {
    }

    public MediaPlayerRack GetSettings()
    {
        return _audioSettings;
    }

    public void SetSettings(MediaPlayerRack value)
    {
        _audioSettings = value;
    }

    internal void NotifyChannels()
    {
        _MidiChannels.ForEach(ApplyName);
    }

    public List<PortAssignmentSet> GetChannels()
    {
        return _MidiChannels;
    }

    public bool IsReadOnly => false;
    public override bool IsRunning() => false;
    public override bool IsInput() => false;

    public ConfigurationBase CreateItem()
    {
        return new PortAssignmentSet();
    }
    IEnumerable<ConfigurationBase> IChannelCollection.GetItems()
    {
        return _MidiChannels;
    }

    void IChannelCollection.SetItems(IEnumerable<ConfigurationBase> value)
    {
        _MidiChannels.Clear();
        // The list is cleared first. Cast then throws InvalidCastException if an item is not a
        // PortAssignmentSet.
        _MidiChannels.AddRange(value.Cast<PortAssignmentSet>());
    }
    public bool IsEnabled => true;
    public bool IsLocked => false;
    public bool IsSelectable => false;

    public MixerChannelGroup GetOutput()
    {
        return _bridgerMap;
    }

    public void BuildOutput()
    {
        _bridgerMap = new MixerChannelGroup();
        _bridgerMap.SetLabel(Name);

        _bridgerMap.SetGain(_audioSettings.Gain);
        // Pan position goes to the offset and fade position goes to the balance.
        _bridgerMap.SetOffset(_audioSettings.PanPosition);
        _bridgerMap.SetBalance(_audioSettings.FadePosition);

        // If ReadName returns "Main" and Name is "Drums", three channels get the labels
        // /Program/Main/Drums/0 to /Program/Main/Drums/2.
        for (int i = 0; i < GetChannels().Count; i++)
        {
            var patch = new ItemContainer();
            patch.SetLabel($"/Program/{GetSettings().ReadName()}/{Name}/{i}");
            _bridgerMap.GetChannels().Add(patch);
        }
        _bridgerMap.SetContainer(GetSettings().GetPlayerHost());
    }

    public void Initialize()
    {
    }

    // Cleanup
    public void ReleaseOutput()
    {
        // The group is detached from its host before it is disposed. The field is then nulled so
        // GetOutput reports that no group exists.
        _bridgerMap.SetContainer(null);
        _bridgerMap.Dispose();
        _bridgerMap = null;
    }

    void ApplyName(PortAssignmentSet a)
    {
        a.ApplyPortName(Name);
    }
}
