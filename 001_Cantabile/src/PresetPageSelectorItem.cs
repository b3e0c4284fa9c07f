/*
 * Binds one rack of the current song, chosen by its position, to a MIDI channel option for the
 * base bridge.
 */
using System.Linq;

internal sealed class PresetPageSelectorItem : DeviceBindingBridge
{
    private MidiChannelOption option;
    private HostController controller;
    private int index;

    public PresetPageSelectorItem(MidiChannelOption option, HostController controller, int index)
    {
        this.option = option;
        this.controller = controller;
        this.index = index;
    }

    protected override RackHost2 GetSource()
    {
        SongProject song = HostController.GetInstance().GetCurrentSong();
        if (song == null)
            return null;

        // Picks the index-th RackHost2 among the song's objects in their enumeration order; with
        // no song loaded there is no source and null is returned.
        return EnumerableExtensions2.ElementAt(song.GetObjects().OfType<RackHost2>(), index);
    }

    protected override IBindingSource GetDescriptor()
    {
        return option;
    }

    protected override string GetDisplayName()
    {
        // Display numbers are one-based, so index 0 shows as "Rack 1".
        return string.Format("Rack {0}", index + 1);
    }
}
