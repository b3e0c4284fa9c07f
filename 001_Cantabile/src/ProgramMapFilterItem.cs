/*
 * Holds the settings of a MIDI filter entry that maps a source program on a set of channels to a
 * target program and, optionally, a target channel, and builds its display title. Each setter
 * stores its value and passes it to SetValueAndNotify with a fixed number for that property.
 */
#pragma warning disable 67,169

using Cantabile;
using Cantabile.Core;
using GuiKit;
using SkiaSharp;

internal sealed class ProgramMapFilterItem : MidiFilterItem
{
    public ProgramMapFilterItem() : base(MidiFilterItemType.ProgramMap)
    {
        // By default only bit 0 of the mask is set, both programs are 0, and the target channel is
        // -1, meaning none.
        ChannelMask = 0x00000001;
        SourceProgram = 0;
        TargetProgram = 0;
    }

    [Configurable("channelMask")]
    public uint ChannelMask
    {
        get => _channelMask;
        set => SetValueAndNotify(3, _channelMask = value);
    }

    [Configurable("sourceProgram")]
    public int SourceProgram
    {
        get => _sourceProgram;
        set => SetValueAndNotify(78, _sourceProgram = value);
    }

    [Configurable("targetProgram")]
    public int TargetProgram
    {
        get => _targetProgram;
        set => SetValueAndNotify(79, _targetProgram = value);
    }

    [Configurable("targetChannel")]
    public int TargetChannel
    {
        get => _targetChannel;
        set => SetValueAndNotify(54, _targetChannel = value);
    }

    public override string GetTitle()
    {
        // The first matching case decides the title: no channels set, then a negative target
        // program, shown with no target, then a target channel of -1, shown with no channel.
        if (_channelMask == 0)
            return Localizer.Localize("Program Map - (Not Configured)");

        if (_targetProgram < 0)
            return string.Format(Localizer.Localize("Program Map - {0}, {1}"), ProgramNumberConverter.FormatProgramNumber(_sourceProgram), FormatByteValue(ChannelMask));

        if (_targetChannel == -1)
            return string.Format(Localizer.Localize("Program Map - {0}, {1} => {2}"), ProgramNumberConverter.FormatProgramNumber(_sourceProgram), FormatByteValue(ChannelMask), ProgramNumberConverter.FormatProgramNumber(_targetProgram));

        // The target channel is an index, turned into a one-bit mask so it formats like
        // ChannelMask: channel 2 becomes 1u << 2 = 4.
        return string.Format(Localizer.Localize("Program Map - {0}, {1} => {2}, {3}"), ProgramNumberConverter.FormatProgramNumber(_sourceProgram), FormatByteValue(ChannelMask), ProgramNumberConverter.FormatProgramNumber(_targetProgram), FormatByteValue(1u << _targetChannel));
    }

    uint _channelMask;
    int _sourceProgram;
    int _targetProgram;
    int _targetChannel = -1;
}
