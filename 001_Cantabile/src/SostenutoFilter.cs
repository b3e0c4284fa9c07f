/*
 * MIDI filter item of the sostenuto kind with a channel mask that starts at 0xffff. Its title uses
 * one localized text when the mask is zero, and otherwise another text with the formatted mask.
 */
using Cantabile.Core;


internal sealed class SostenutoFilter : MidiFilterItem
{
    private uint channelMask;

    public SostenutoFilter()
        : base(MidiFilterItemType.Sostenuto)
    {
        ChannelMask = 0xffff;
    }

    [Configurable("channelMask")]
    public uint ChannelMask 
    { 
        get { return channelMask; } 
        // The field is assigned first, then the new value is passed on for notification.
        set { SetValueAndNotify(3, channelMask = value); } 
    }

    public override string GetTitle()
    {
        if (channelMask == 0)
            return Localizer.Localize(StringTable2.cca(-1952103871));

        return string.Format(Localizer.Localize(StringTable2.cca(-1952103834)), FormatByteValue(channelMask));
    }
}
