/// <summary>
/// Holds route settings bound by configuration key: a source track, a port name and a required MIDI
/// filter that starts as a new ChannelGroup rather than null.
/// </summary>
public sealed class MidiRouteSettings
    {
        [Configurable("sourceTrack")]
        public int SourceTrack;

        [Configurable("portName")]
        public string PortName;

        [Configurable("midiFilter", IsRequired = true)]
        private ChannelGroup _midiFilter = new ChannelGroup();

        public MidiRouteSettings()
        {
        }

        public ChannelGroup GetMidiFilter()
        {
            return _midiFilter;
        }
    }
