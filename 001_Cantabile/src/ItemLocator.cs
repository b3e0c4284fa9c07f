/*
 * Finds a media player in the current song by its position and exposes it to a transport control,
 * with the stored descriptor as the route target and a label built from the two indices.
 */
using System.Linq;

internal sealed class ItemLocator : TransportControl
{
    MidiChannelDescriptor Descriptor;
    HostController Host;
    int RackIndex;
    int PlayerIndex;

    public ItemLocator(MidiChannelDescriptor descriptor, HostController host, int rackIndex, int playerIndex)
    {
        Descriptor = descriptor;
        Host = host;
        RackIndex = rackIndex;
        PlayerIndex = playerIndex;
    }

    protected override MediaPlayerRack GetSource()
    {
        // The song is read from the shared HostController instance; with no current song there is
        // nothing to locate.
        SongProject song = HostController.GetInstance().GetCurrentSong();
        if (song == null)
            return null;

        // RackIndex 0 means the song's own players; any other value picks the RackIndex-th rack
        // host (one-based) and searches its loaded rack instead, giving null if the rack host or
        // its loaded rack is missing.
        if (RackIndex == 0)
            return EnumerableExtensions2.ElementAt(song.GetObjects().OfType<MediaPlayerRack>(), PlayerIndex);

        RackHost2 rack = EnumerableExtensions2.ElementAt(song.GetObjects().OfType<RackHost2>(), RackIndex - 1);
        if (rack == null)
            return null;

        if (rack.GetLoadedRack() == null)
            return null;

        return EnumerableExtensions2.ElementAt(rack.GetLoadedRack().GetObjects().OfType<MediaPlayerRack>(), PlayerIndex);
    }

    protected override IBindingSource GetRouteTarget()
    {
        return Descriptor;
    }

    protected override string GetLabel()
    {
        // Both indices are shown one-based for players, e.g. RackIndex 2 and PlayerIndex 0 read
        // "Rack 2 / Media Player 1".
        if (RackIndex == 0)
            return string.Format("Media Player {0}", PlayerIndex + 1);

        return string.Format("Rack {0} / Media Player {1}", RackIndex, PlayerIndex + 1);
    }
}
