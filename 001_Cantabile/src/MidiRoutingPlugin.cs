/*
 * Mixer channel that sends its signal into other mixer channels according to per-map channel
 * assignments. ProcessBlock rebuilds the setup on every call: it disposes any previous group and
 * properties, creates a new MixerChannelGroup inside the output chain, points the meter at it, and
 * adds a PanFadeEffect to each target mixer channel. Reset undoes that setup once every container
 * in the group is empty. SetMatchingChannelsActive turns on the output channels whose assignments
 * match a key. The group, properties and settings are shared by these methods and are null until
 * the first ProcessBlock.
 */
using System;
using System.Linq;
using Cantabile;

public sealed class MidiRoutingPlugin : MixerChannelBase
{
    MetronomeSettings _settings;
    NativeObjectProperties _properties;
    MixerChannelGroup _group;
    /// <summary>
    /// Created once and reused. ProcessBlock and Reset only re-point it, and CreateState returns
    /// this same instance each time.
    /// </summary>
    MeterNode _meter = new MeterNode();

    public MidiRoutingPlugin()
    {
    }

    internal void SetMatchingChannelsActive(AudioSession session, string key)
    {
        // A disabled channel switches nothing on.
        if (!Enabled)
            return;

        // Counts maps, not assignments, and is used only in the log message.
        int index = 0;
        foreach (AssignmentMap map in GetChannels())
        {
            foreach (ChannelSettings c in map.GetAssignments(key))
            {
                int channel = IndexParser.ParseIndex(c.AssignedChannel);
                // An out-of-range channel ends the whole method, so later assignments and maps are
                // not processed.
                if (channel < 0 || channel >= session.GetOutputChannels().Length)
                    return;

                session.GetOutputChannels()[channel].SetEnabled(true);
                DebugLog.Error(string.Format("Midi LFO '{0}' component {1} triggered level bus channel {2}",
                    Name, index, map.Name, channel, session.GetOutputChannels()[channel].GetName()));
            }

            index++;
        }
    }

    public override void ProcessBlock(MetronomeSettings settings, PluginChain input, PluginChain output)
    {
        // Tears down the previous setup first, so repeated calls leave only one group attached.
        if (_group != null)
        {
            _settings.GetMixerNode().ApplyOwnerFilter(_group, false);
            _group.SetContainer(null);
            _group.Dispose();
            _properties.Dispose();
        }

        _settings = settings;

        _group = new MixerChannelGroup();
        _group.SetContainer(output);
        _group.SetLabel(Name);
        _group.SetGain(GetGain());

        _meter.SetContainer(output);
        _meter.SetSourceNode(_group);
        _meter.SetLabel(Name);

        var properties = new NativeObjectProperties();
        properties.SetTarget(_group);
        properties.SetLabel3(Name);
        properties.SetLabel(Name);
        _properties = properties;

        AudioSession.PageSection[] sections = _settings.GetAudioCore().GetHostPlugin().GetOutputChannels();
        int index = 0;
        foreach (AssignmentMap map in GetChannels())
        {
            var container = new ItemContainer();
            container.SetLabel(_group.GetLabel());
            // One container per map, added before that map's effects, so Count - 1 below refers to
            // this map's container. For example, the second map's effects point at container index
            // 1.
            _group.GetChannels().Add(container);

            foreach (ChannelSettings assignment in map.GetAssignments(_settings.GetAudioDriverName()))
            {
                int channel = IndexParser.ParseIndex(assignment.AssignedChannel);
                // Channels outside the page section list are ignored; a negative target from GetOrder
                // also skips the assignment.
                if (channel >= 0 && channel < sections.Length)
                {
                    // The section's order value selects which mixer channel receives the effect.
                    int target = _settings.GetAudioCore().GetHostPlugin().GetOutputChannels()[channel].GetOrder();
                    if (target >= 0)
                    {
                        DebugLog.Error(string.Format("{0}: {1} {2} -> {3}", Name, index, map.Name, target));
                        // Each effect reads this map's container from the group at the
                        // assignment's mix level, and its output gain is fixed at 1.
                        var effect = new PanFadeEffect(_group, _group.GetChannels().Count - 1, assignment.MixLevel);
                        effect.SetOutputGain(1f);
                        _settings.GetMixerNode().GetChannels()[target].GetChildren().Add(effect);
                    }
                }
            }

            index++;
        }
    }

    protected override void OnGainChanged()
    {
        // There is no group before the first ProcessBlock. The gain is picked up when the group is
        // created.
        if (_group != null)
            _group.SetGain(GetGain());

        base.OnGainChanged();
    }

    public override void Reset()
    {
        if (_group == null)
            return;

        // Refuses to tear down while any container still holds children, and in that case leaves
        // all state untouched.
        if (_group.GetChannels().Any(c => c.GetChildren().Count != 0))
            throw new InvalidOperationException("Cannot reset while the group still has entries");

        _settings.GetMixerNode().ApplyOwnerFilter(_group, false);
        _group.SetContainer(null);
        _group.Dispose();
        _group = null;

        _properties.Dispose();
        _properties = null;

        _meter.SetSourceNode(null);
        _meter.SetContainer(null);

        _settings = null;
    }

    public override NativeObjectProperties GetParameters()
    {
        // Null before the first ProcessBlock and after Reset.
        return _properties;
    }

    public MixerChannelGroup GetMidiTrack()
    {
        return _group;
    }

    public override AudioOutput2 CreateState()
    {
        return _meter;
    }

    public override void SetSampleRate(float value)
    {
        _meter.SetGain(value);
    }
}
