/*
 * Holds the settings of a MIDI filter step that turns aftertouch into controller messages, and
 * builds a display title from them. Each property setter stores its value in a backing field and
 * hands it to the base class's SetValueAndNotify with a fixed integer key; the enum is cast to int
 * first. GetTitle reads only the backing fields, so it always reflects what the setters last
 * stored.
 */
using Cantabile.Core;

/// <summary>
/// Represents a MIDI filter that converts Aftertouch to a controller
/// </summary>
sealed class AfterTouchToControllerFilter : MidiFilterItem
{
    public AfterTouchToControllerFilter()
        : base(MidiFilterItemType.AfterTouchToController)
    {
        // The mask 0xFFFF sets the low 16 bits, one bit per channel as GetTitle's 1 << channel
        // test reads it, so every channel starts selected.
        ChannelMask = 0xFFFF;
        SourceKind = SourceKindType.AnyNoteAverage;
        SourceNote = 60;
        TargetController = 0;
        // A value of -1 means no target channel, and GetTitle then adds no output-channel phrase.
        TargetChannel = -1;
    }

    [Configurable("channelMask")]
    public uint ChannelMask
    {
        get => _channelMask;
        set => SetValueAndNotify(3, _channelMask = value);
    }
    uint _channelMask;


    [Configurable("sourceKind")]
    public SourceKindType SourceKind
    {
        get => _sourceKind;
        set => SetValueAndNotify(70, (int)(_sourceKind = value));
    }
    SourceKindType _sourceKind;

    [Configurable("sourceNote")]
    public int SourceNote
    {
        get => _sourceNote;
        set => SetValueAndNotify(71, _sourceNote = value);
    }
    int _sourceNote;

    [Configurable("targetController")]
    public int TargetController
    {
        get => _targetController;
        set => SetValueAndNotify(5, _targetController = value);
    }
    int _targetController;

    [Configurable("targetChannel")]
    public int TargetChannel
    {
        get => _targetChannel;
        set => SetValueAndNotify(54, _targetChannel = value);
    }
    int _targetChannel;

    public override string GetTitle()
    {
        // Validate
        if (_channelMask == 0 || _targetController < 0)
            return Localizer.Localize(Strings.MidiFilterItemAfterTouchToController_MissingConfiguration);

        // If _sourceKind holds a value outside the three cases, this stays null and string.Format
        // leaves that slot empty.
        string sourceKind = null;
        switch (_sourceKind)
        {
            case SourceKindType.AnyNoteAverage:
                sourceKind = Localizer.Localize(Strings.MidiFilterItemAfterTouchToController_AnyNoteAverage);
                break;

            case SourceKindType.AnyNoteMaximum:
                sourceKind = Localizer.Localize(Strings.MidiFilterItemAfterTouchToController_AnyNoteMaximum);
                break;

            case SourceKindType.SpecificNote:
                sourceKind = string.Format(Localizer.Localize(Strings.MidiFilterItemAfterTouchToController_SpecificNote), NoteNameFormatter.NoteNumberToString(_sourceNote));
                break;
        }
        var sb = new System.Text.StringBuilder();
        sb.AppendFormat(Localizer.Localize(Strings.MidiFilterItemAfterTouchToController_AfterTouchToController), sourceKind, FormatByteValue(_channelMask), _targetController);

        // The channel phrase is skipped when the target equals the only selected input channel:
        // mask 0x4 with target 2 gives 1 << 2 == 4, so nothing is added. The stored channel is
        // zero-based and shown one-based, so target 2 prints as 3.
        if (_targetChannel != -1 && _channelMask != (uint)(1 << _targetChannel))
            sb.AppendFormat(Localizer.Localize(Strings.MidiFilterItemAfterTouchToController_OutputOnChannel), _targetChannel + 1);

        return sb.ToString();
    }



    /// <summary>
    /// In GetTitle, only SpecificNote makes use of SourceNote.
    /// </summary>
    public enum SourceKindType
    {
        AnyNoteMaximum,
        AnyNoteAverage,
        SpecificNote,
    }
}
