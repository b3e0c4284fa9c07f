/*
 * MIDI filter item that selects source channels and reports each change through SetValueAndNotify;
 * its title depends on the stored value.
 */
using Cantabile.Core;

sealed class ChannelSelectFilter : MidiFilterItem
{
    public ChannelSelectFilter()
        : base(MidiFilterItemType.ChannelSelect)
    {
        SourceChannels = 1;
    }

    // Source channel
    [Configurable("sourceChannels")]
    public uint SourceChannels
    {
        get { return m_sourceChannels; }
        // The field is assigned inside the argument, so it already holds the new value when the
        // notification runs.
        set { SetValueAndNotify(29, m_sourceChannels = value); }
    }

    public override string GetTitle()
    {
        // Zero means all channels; any other value is formatted as a byte value into the localized
        // description.
        if (m_sourceChannels==0)
            return Localizer.Localize("AllChannels");
        else
            return string.Format(Localizer.Localize("ChannelSelectDesc"), MidiFilterItem.FormatByteValue(m_sourceChannels));
    }

    private uint m_sourceChannels;
}
