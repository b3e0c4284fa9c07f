/// <summary>
/// Mixer channel that routes through per-song assignment maps. ProcessBlock rewires the meter,
/// input group, output group and host under the given chains, then builds one container per map.
/// Each container holds sends to output indices plus a return into the host. Reset detaches the
/// same objects and disposes _properties. GetParameters returns the properties object built by the
/// last ProcessBlock.
/// </summary>
public sealed class MidiRouterNode : MixerChannelBase
{
    NativeObjectProperties _properties;
    MeterNode _meter = new MeterNode();
    MixerChannelGroup _inputGroup = new MixerChannelGroup();
    MixerChannelGroup _outputGroup = new MixerChannelGroup();
    NativeHandleHost _host = new NativeHandleHost();

    public MidiRouterNode()
    {
    }

    /// <summary>
    /// Enables the session input channel named by each binding for the given port, and logs each
    /// mapping. It does nothing while the node is disabled.
    /// </summary>
    internal void ActivateMappedChannels(AudioSession session, string portName)
    {
        if (!Enabled)
            return;

        int outChannel;
        // Counts assignment maps, and is used only in the log message.
        int j = 0;
        foreach (AssignmentMap song in GetChannels())
        {
            foreach (ChannelSettings binding in song.GetAssignments(portName))
            {
                outChannel = IndexParser.ParseIndex(binding.AssignedChannel);
                // For example, with eight input channels an index of 8 or -1 ends the method at
                // once, so later bindings and maps are not enabled.
                if (outChannel < 0 || outChannel >= session.GetInputChannels().Length)
                {
                    return;
                }
                session.GetInputChannels()[outChannel].SetEnabled(true);
                DebugLog.Error(string.Format(Strings.Log_MappingInputChannelForSong, Name, j, song.Name, outChannel, session.GetInputChannels()[outChannel].GetName()));
            }

            j++;
        }
    }

    public override void ProcessBlock(MetronomeSettings settings, PluginChain input, PluginChain output)
    {
        // The output group and host share the label "Name (Return)". The host contains the output
        // group, and the input group is parented to the host. The meter reads from the input
        // group.
        _outputGroup.SetLabel(Name + " (Return)");
        _host.SetLabel(Name + " (Return)");
        _outputGroup.GetChannels().Clear();
        _host.SetChild(_outputGroup);
        _host.SetContainer(output);
        _outputGroup.SetContainer(output);
        _inputGroup.SetContainer(input);
        _inputGroup.GetChannels().Clear();
        _inputGroup.SetLabel(Name);
        _inputGroup.SetParent(_host);
        _inputGroup.SetGain(GetGain());
        _meter.SetSourceNode(_inputGroup);
        _meter.SetContainer(input);
        _meter.SetLabel(Name);

        // A fresh properties object is built every block, and the previous one is disposed before
        // being replaced.
        var properties = new NativeObjectProperties();
        properties.SetTarget(_inputGroup);
        properties.SetLabel3(Name);
        if (_properties != null)
        {
            _properties.Dispose();
        }
        _properties = properties;

        // This array is used only for the bounds check. The same list is fetched again at the send
        // step to read the channel order.
        AudioSession.PageSection[] sections = settings.GetAudioCore().GetHostPlugin().GetInputChannels();
        int busIndex = 0;
        int j = 0;
        // Each map adds one container to the input group and one empty container to the output
        // group, so both groups gain one entry per map.
        foreach (AssignmentMap song in GetChannels())
        {
            var container = new ItemContainer();
            container.SetLabel(_inputGroup.GetLabel());
            foreach (ChannelSettings binding in song.GetAssignments(settings.GetAudioDriverName()))
            {
                int outChannel = IndexParser.ParseIndex(binding.AssignedChannel);
                if (outChannel < 0 || outChannel >= sections.Length)
                {
                    // An out-of-range index stops the rebuild here. Maps already processed stay in
                    // the groups, and no later map is added.
                    return;
                }
                int outputIndex = settings.GetAudioCore().GetHostPlugin().GetInputChannels()[outChannel].GetOrder();
                // A channel with a negative order gets no send. Its binding's MixLevel is ignored.
                if (outputIndex >= 0)
                {
                    DebugLog.Error(string.Format("{0}: song {1} ({2}) routed to output {3}", Name, j, song.Name, outputIndex));
                    var send = new PanFadeEffect(settings.GetMonitorRootInternal(), outputIndex, binding.MixLevel);
                    send.SetOutputGain(1f);
                    container.GetChildren().AddItem(send);
                }
            }

            // The return goes to the host at busIndex, which rises by one per map. Map 0 returns
            // on bus 0, map 1 on bus 1, and so on.
            var ret = new PanFadeEffect(_host, busIndex++, 1f);
            ret.SetOutputGain(1f);
            container.GetChildren().AddItem(ret);
            _inputGroup.GetChannels().AddItem(container);

            _outputGroup.GetChannels().AddItem(new ItemContainer());

            j++;
        }
    }

    public override void Reset()
    {
        // Acts only after a ProcessBlock has set _properties. A second Reset, or a Reset before
        // any block, does nothing.
        if (_properties != null)
        {
            _meter.SetContainer(null);
            _meter.SetSourceNode(null);
            _inputGroup.SetContainer(null);
            _inputGroup.GetChannels().Clear();
            _outputGroup.SetContainer(null);
            _host.SetContainer(null);
            _properties.Dispose();
            _properties = null;
        }
    }

    protected override void OnGainChanged()
    {
        // Pushes a gain change into the input group at once, rather than waiting for the next
        // ProcessBlock.
        if (_inputGroup != null)
        {
            _inputGroup.SetGain(GetGain());
        }
        base.OnGainChanged();
    }

    /// <summary>
    /// Returns null before the first ProcessBlock and after Reset.
    /// </summary>
    public override NativeObjectProperties GetParameters()
    {
        return _properties;
    }

    public MixerChannelGroup GetOutputBus()
    {
        return _outputGroup;
    }

    public AudioNode GetInputBus()
    {
        return _inputGroup;
    }

    /// <summary>
    /// Returns the same meter object on every call.
    /// </summary>
    public override AudioOutput2 CreateState()
    {
        return _meter;
    }

    public override void SetSampleRate(float value)
    {
        _meter.SetGain(value);
    }
}
