/*
 * Keeps a named endpoint inside a media player rack. It owns an input host, an output node and a
 * native processor, wired together in the constructor, and places them into or out of the rack's
 * player host on demand. Assigning the rack raises name and route notifications, which listeners
 * register through the Add/Remove methods. RegisterChannel queues route settings per song, and
 * FlushChannels later writes them into each song's MIDI port assignments, stamped with this
 * endpoint's current name.
 */
using System;
using System.Collections.Generic;

public sealed class MidiEndpoint : ChannelBase
{
    public NativeHookHost Processor;
    public ChildCollectionHost Input;
    public ConnectionNode Output;

    private MediaPlayerRack _audioGraph;

    [Configurable("name")]
    private string _name;

    private string _mediaPlayerPortName;
    private Dictionary<SongSettings, List<MidiRouteSettings>> _pendingChannels;
    private bool _enabled = true;
    /// <summary>
    /// Starts at ushort.MaxValue, so every bit of the mask is set until SetChannelMask changes it.
    /// </summary>
    private ushort _channel = ushort.MaxValue;

    [Configurable("midiFilter", IsRequired = true)]
    private ChannelGroup _filter = new ChannelGroup();

    private event Action NameChanged;
    private event Action RouteChanged;

    /// <summary>
    /// The input host is attached to the processor and the output node targets the input. All three
    /// are labelled with Name as it stands now; setting Name later only raises NameChanged.
    /// </summary>
    public MidiEndpoint()
    {
        Input = new ChildCollectionHost();
        Input.SetLabel(Name);
        Output = new ConnectionNode();
        Output.SetLabel(Name);
        Processor = new NativeHookHost(false);
        Processor.SetLabel(Name);
        Input.SetAttached(Processor);
        Input.SetLabel(Name);
        Output.SetTarget(Input);
        Output.SetLabel(Name);
    }

    public MediaPlayerRack GetAudioGraph()
    {
        return _audioGraph;
    }

    /// <summary>
    /// NameChanged fires on every assignment because the description includes the rack's name.
    /// RouteChanged fires only when the rack is cleared to null.
    /// </summary>
    public void SetAudioGraph(MediaPlayerRack audioGraph)
    {
        _audioGraph = audioGraph;
        NameChanged?.Invoke();
        if (_audioGraph == null)
            RouteChanged?.Invoke();
        OnGraphChanged();
    }

    protected void OnGraphChanged()
    {
    }

    public string Name
    {
        get { return _name; }
        set
        {
            _name = value;
            NameChanged?.Invoke();
        }
    }

    [Configurable("MediaPlayerPortName")]
    public string MediaPlayerPortName
    {
        get { return _mediaPlayerPortName; }
        set { _mediaPlayerPortName = value; }
    }

    /// <summary>
    /// Requires a rack to have been set; with none, GetAudioGraph returns null and these calls
    /// throw.
    /// </summary>
    internal void AttachPorts()
    {
        Input.SetContainer(GetAudioGraph().GetPlayerHost());
        Output.SetContainer(GetAudioGraph().GetPlayerHost());
        Processor.SetContainer(GetAudioGraph().GetPlayerHost());
    }

    internal void OnDetached()
    {
    }

    /// <summary>
    /// Clears the containers in the reverse order of AttachPorts.
    /// </summary>
    internal void DetachPorts()
    {
        Processor.SetContainer(null);
        Output.SetContainer(null);
        Input.SetContainer(null);
    }

    public string GetDescription()
    {
        // Without a rack the description is empty; otherwise it formats the rack's name together
        // with this endpoint's name.
        if (GetAudioGraph() == null)
            return string.Empty;
        return string.Format(StringTable2.Get(-1952091946), GetAudioGraph().GetName2(), Name);
    }

    public void AddNameChanged(Action handler)
    {
        NameChanged += handler;
    }

    public void RemoveNameChanged(Action handler)
    {
        NameChanged -= handler;
    }

    public void AddRouteChanged(Action handler)
    {
        RouteChanged += handler;
    }

    public void RemoveRouteChanged(Action handler)
    {
        RouteChanged -= handler;
    }

    public bool IsDeviceRackType()
    {
        return true;
    }

    public bool Enabled
    {
        get { return _enabled; }
        set { _enabled = value; }
    }

    public bool Default
    {
        get { return false; }
    }

    public ushort GetChannelMask()
    {
        return _channel;
    }

    public void SetChannelMask(ushort channel)
    {
        _channel = channel;
    }

    public ChannelGroup GetMidiFilter()
    {
        return _filter;
    }

    /// <summary>
    /// The dictionary is created on first use. Routes for the same song accumulate in call order,
    /// duplicates included.
    /// </summary>
    internal void RegisterChannel(SongSettings song, MidiRouteSettings route)
    {
        if (_pendingChannels == null)
            _pendingChannels = new Dictionary<SongSettings, List<MidiRouteSettings>>();

        if (_pendingChannels.ContainsKey(song))
        {
            _pendingChannels[song].Add(route);
            return;
        }

        _pendingChannels[song] = new List<MidiRouteSettings>() { route };
    }

    internal void FlushChannels()
    {
        if (_pendingChannels == null)
            return;

        foreach (var pair in _pendingChannels)
        {
            // Every queued route takes the endpoint's name at flush time, so a rename made after
            // registering is still picked up.
            pair.Value.ForEach(route => route.PortName = Name);

            SongSettings song = pair.Key;
            // A song with no assignments receives the queued list itself rather than a copy, so
            // both refer to the same list.
            if (song.midiPortAssignments == null)
                song.midiPortAssignments = pair.Value;
            else
                song.midiPortAssignments.AddRange(pair.Value);
        }
    }
}
