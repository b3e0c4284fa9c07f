/*
 * Holds the settings of a MIDI filter step that gates notes by velocity, and builds a display
 * title describing them. Setters store into backing fields and report each value through
 * SetValueAndNotify with a fixed integer key. GetTitle returns a missing-configuration text when
 * no channel is selected. Otherwise it composes the velocity range, an optional boost or
 * attenuation, the channel mask, a phrase for each enabled flag, and an output channel when that
 * differs from the sole input channel.
 */
using Cantabile.Core;

/// <summary>
/// Represents a MIDI filter item that applies a velocity filter to notes passing through
/// </summary>
sealed class VelocityGateFilter : MidiFilterItem
{
    public VelocityGateFilter()
        : base(MidiFilterItemType.VelocityGate)
    {
        // With these defaults (all 16 channels, velocities 0 to 127, no delta, no channel change,
        // all flags off), the title lists only the range and the channels.
        ChannelMask = 0xFFFF;
        VelocityMin = 0;
        VelocityMax = 127;
        // Any negative NewChannel keeps the original channel, since GetTitle only tests for >= 0.
        NewChannel = -1;
        VelocityDelta = 0;
        NotesOnly = false;
        SuppressOutOfRangeNotes = false;
        PassthroughOriginalEvent = false;
    }

    [Configurable("channelMask")]
    public uint ChannelMask
    {
        get => _channelMask;
        set => SetValueAndNotify(3, _channelMask = value);
    }
    uint _channelMask;

    [Configurable("velocityMin")]
    public int VelocityMin
    {
        get => _velocityMin;
        set => SetValueAndNotify(44, _velocityMin = value);
    }
    int _velocityMin;

    [Configurable("velocityMax")]
    public int VelocityMax
    {
        get => _velocityMax;
        set => SetValueAndNotify(45, _velocityMax = value);
    }
    int _velocityMax;

    [Configurable("newChannel")]
    public int NewChannel
    {
        get => _newChannel;
        set => SetValueAndNotify(6, _newChannel = value);
    }
    int _newChannel;

    [Configurable("velocityDelta")]
    public int VelocityDelta
    {
        get => _velocityDelta;
        set => SetValueAndNotify(46, _velocityDelta = value);
    }
    int _velocityDelta;

    [Configurable("notesOnly")]
    public bool NotesOnly
    {
        get => _notesOnly;
        set => SetValueAndNotify(39, _notesOnly = value);
    }
    bool _notesOnly;

    [Configurable("suppressOutOfRangeNotes")]
    public bool SuppressOutOfRangeNotes
    {
        get => _suppressOutOfRange;
        set => SetValueAndNotify(42, _suppressOutOfRange = value);
    }
    bool _suppressOutOfRange;

    [Configurable("")]
    public bool PassthroughOriginalEvent
    {
        get => _passOrig;
        set => SetValueAndNotify(43, _passOrig = value);
    }
    bool _passOrig;

    public override string GetTitle()
    {
        // Validate
        if ( _channelMask == 0)
            return Localizer.Localize(Strings.MidiFilterItemVelocityGate_MissingConfiguration);

        var  sb = new System.Text.StringBuilder();

        sb.AppendFormat(Localizer.Localize(Strings.MidiFilterItemVelocityGate_VelocityGatedBetween), _velocityMin, _velocityMax);

        // A zero delta adds no phrase. The sign picks boosted or attenuated, and the signed value
        // itself is formatted, so -10 appears as -10.
        if (_velocityDelta > 0)
        {
            sb.AppendFormat(Strings.MidiFilterItemVelocityGate_ThenBoosted, _velocityDelta);
        }
        else if (_velocityDelta < 0)
        {
            sb.AppendFormat(Strings.MidiFilterItemVelocityGate_ThenAttenuated, _velocityDelta);
        }

        sb.AppendFormat(Localizer.Localize(Strings.MidiFilterItemVelocityGate_Description), FormatByteValue(_channelMask));

        // Each flag adds its phrase on its own, always in the order notes-only, suppress
        // out-of-range, pass-through original.
        if (_notesOnly)
        {
            sb.Append(Localizer.Localize(Strings.MidiFilterItemVelocityGate_NotesOnly));
        }

        if (_suppressOutOfRange)
        {
            sb.Append(Localizer.Localize(Strings.MidiFilterItemVelocityGate_SuppressOutOfRangeNotes));
        }
        if (_passOrig)
        {
            sb.Append(Localizer.Localize(Strings.MidiFilterItemVelocityGate_PassthroughOrig));
        }

        // Mask 0x1 with NewChannel 0 adds nothing because 1 << 0 == 1; NewChannel 3 adds a phrase
        // showing channel 4.
        if (_newChannel >= 0  && _channelMask != (uint)(1 << _newChannel))
        {
            sb.AppendFormat(Localizer.Localize(Strings.MidiFilterItemVelocityGate_OutputChannel), _newChannel + 1);
        }

        return sb.ToString();
    }
}
