/*
 * Plays one song's audio file through the player rack. The constructor opens a stream from the
 * song settings and feeds it into a meter node, and Attach fans chosen stream channels out to
 * named output port channels through one pan/fade effect per route. Gain and speed calls scale by
 * the song's own gain or speed, while position calls pass straight through to the stream. Refresh
 * takes the stream, its link and the meter out of their container, and Detach silences every
 * routed effect. Resubscribe removes the effects from their owners and disposes the stream,
 * leaving the stream field null.
 */
using System.Collections.Generic;
using System.Linq;

internal sealed class AudioPortBinding : PlaybackBinding
{
    private MediaPlayerRack _player;
    private MeterNode _meter;
    private SongSettings _settings;
    private AudioStreamHost _stream;
    private List<PanFadeEffect> _effects = new List<PanFadeEffect>();

    public AudioPortBinding(MediaPlayerRack player, SongSettings settings)
    {
        _player = player;
        _settings = settings;

        // Time signature and tempo are applied only when the song defines them. The effective
        // level is rack speed times song speed, e.g. 1.25 × 0.8 = 1.0.
        _stream = new AudioStreamHost(settings.GetFilePath());
        if (settings.GetTimeSignature().HasValue)
            _stream.SetRange(settings.GetTimeSignature().Value.Numerator, settings.GetTimeSignature().Value.Denominator);
        if (settings.GetTempo().HasValue)
            _stream.SetChannel(settings.GetTempo().Value);
        _stream.SetLevel(player.Speed * settings.GetSpeed());
        _stream.SetLatency(GetPosition());

        // The meter takes the stream as its source, and its gain is rack gain times song gain.
        // GetOutput hands out this meter, not the stream.
        _meter = new MeterNode();
        _meter.SetLabel(StringTable2.Get(-1952163179));
        _meter.SetSourceNode(_stream);
        _meter.SetGain(player.Gain * _settings.GetGain());
    }

    public override DeviceControl GetIndicator()
    {
        return _stream;
    }

    public override SongSettings GetModel()
    {
        return _settings;
    }

    public override void Detach()
    {
        foreach (PanFadeEffect effect in _effects)
        {
            effect.SetOutputGain(0f);
        }
    }

    public override void Attach(PluginChain chain)
    {
        if (_settings.audioPortAssignments != null)
        {
            foreach (ChannelRoute route in _settings.audioPortAssignments)
            {
                // A route is dropped silently if its source channel falls outside
                // 0..ChannelCount()-1, or if the named port or port channel does not exist.
                if (route.SourceChannel < 0 || route.SourceChannel >= _stream.ChannelCount())
                    continue;

                ChannelGroup2 port = _player.GetAudioPorts().FirstOrDefault(p => p.Name == route.PortName);
                if (port == null)
                    continue;

                PortAssignmentSet channel = port.GetChannels().FirstOrDefault(c => c.Name == route.PortChannel);
                if (channel == null)
                    continue;

                // The channel's position in the port's channel list selects the output container
                // at the same position, so both lists must line up.
                int index = port.GetChannels().IndexOf(channel);

                PanFadeEffect effect = new PanFadeEffect();
                effect.SetSlot(route.SourceChannel);
                effect.SetFade(route.FadePlacement);
                effect.SetPan(route.PanPlacement);
                effect.SetTarget(_meter);
                // Per-route level is mix level times song gain, e.g. 0.5 × 0.8 = 0.4. Output gain
                // starts at 1, and Detach later drops it to 0.
                effect.SetBaseGain(route.MixLevel * _settings.GetGain());
                effect.SetOutputGain(1f);

                ItemContainer container = port.GetOutput().GetChannels()[index];
                container.GetChildren().Append(effect);
                // Effects are kept here so Detach and Resubscribe can reach them after they are
                // placed in a port container.
                _effects.Add(effect);
            }
        }

        _stream.SetContainer(chain);
        _stream.GetLink().SetContainer(chain);
        _meter.SetContainer(chain);
    }

    public override void Refresh()
    {
        _meter.SetContainer(null);
        _stream.SetContainer(null);
        _stream.GetLink().SetContainer(null);
    }

    public override void Resubscribe()
    {
        base.Resubscribe();

        foreach (PanFadeEffect effect in _effects)
        {
            // Each effect is taken out of its current owner's children before the audio core is
            // released and the stream disposed.
            effect.GetOwner().GetChildren().Remove(effect);
        }

        _player.GetHostInfo().GetAudioCore().Release();
        _stream.Dispose();
        _stream = null;
    }

    public override AudioOutput2 GetOutput()
    {
        return _meter;
    }

    /// <summary>
    /// Uses the same formula as the constructor, with the passed gain in place of the rack gain.
    /// </summary>
    public override void SetGain(float gain)
    {
        _meter.SetGain(gain * _settings.GetGain());
    }

    public override void SetMaximum(float speed)
    {
        _stream.SetLevel(speed * _settings.GetSpeed());
    }

    public override void OnPositionChanged(int position)
    {
        _stream.SetLatency(position);
    }
}
