/*
 * A MIDI filter item that stores a source and a target channel mask, exposes both as configurable
 * properties that report changes through SetValueAndNotify, and builds a localized title from
 * whichever masks are set.
 */
using FilterItemType = Cantabile.Core.MidiFilterItemType;

internal sealed class ChannelMapFilterItem : MidiFilterItem
{
    private uint sourceChannels;

    private uint targetChannels;

    public ChannelMapFilterItem()
        : base(FilterItemType.ChannelMap)
    {
        // Both masks start at zero, and GetTitle treats zero as unset. Assigning through the
        // setters rather than the fields also raises the change notifications.
        this.SourceChannels = 0;
        this.TargetChannels = 0;
    }

    public override string GetTitle()
    {
        // GetTitle has three forms. A zero source gives a fixed text, a set source with a zero
        // target formats only the source, and when both are set both values are formatted.
        if (this.sourceChannels == 0)
        {
            return Localizer.Localize(StringTable2.cca(-1952073226));
        }
        else if (this.targetChannels == 0)
        {
            return string.Format(Localizer.Localize(StringTable2.cca(-1952073322)), MidiFilterItem.FormatByteValue(this.sourceChannels));
        }
        else
        {
            return string.Format(Localizer.Localize(StringTable2.cca(-1952073341)), MidiFilterItem.FormatByteValue(this.sourceChannels), MidiFilterItem.FormatByteValue(this.targetChannels));
        }
    }

    [Configurable("sourceChannels")]
    public uint SourceChannels
    {
        get
        {
            return this.sourceChannels;
        }

        set
        {
            this.SetValueAndNotify(29, this.sourceChannels = value);
        }
    }

    [Configurable("targetChannels")]
    public uint TargetChannels
    {
        get
        {
            return this.targetChannels;
        }

        set
        {
            this.SetValueAndNotify(30, this.targetChannels = value);
        }
    }
}
