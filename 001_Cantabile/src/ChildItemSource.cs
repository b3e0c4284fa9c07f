/*
 * Finds a plugin host in the current song by position and exposes it as a binding target, with the
 * provider passed in as its data source. A rack index of 0 means the song's own top-level plugins.
 * Any other value selects a rack, and the plugin index then counts within that rack's loaded
 * contents. The display name shows the plugin number counted from 1.
 */
using System.Linq;

internal sealed class ChildItemSource : ControllerBindingSource
{
	private BindingSourceProvider source;
	private HostController controller;
	private int rackIndex;
	private int pluginIndex;

	public ChildItemSource(BindingSourceProvider source, HostController controller, int rackIndex, int pluginIndex)
	{
		this.source = source;
		this.controller = controller;
		this.rackIndex = rackIndex;
		this.pluginIndex = pluginIndex;
	}

	protected override PluginHost GetTarget()
	{
		// The song comes from the shared HostController instance, so the target is looked up again
		// on each call and follows song changes.
		SongProject song = HostController.GetInstance().GetCurrentSong();
		if (song == null)
			return null;

		if (rackIndex == 0)
			return EnumerableExtensions2.ElementAt(song.GetObjects().OfType<PluginHost>(), pluginIndex);

		// Rack numbers start at 1 here because 0 means the song itself: rackIndex 2 picks the
		// second RackHost2 in the song.
		RackHost2 rack = EnumerableExtensions2.ElementAt(song.GetObjects().OfType<RackHost2>(), rackIndex - 1);
		if (rack == null)
			return null;

		// A rack host that has no loaded rack has no plugins to pick, so no target is returned.
		if (rack.GetLoadedRack() == null)
			return null;

		return EnumerableExtensions2.ElementAt(rack.GetLoadedRack().GetObjects().OfType<PluginHost>(), pluginIndex);
	}

	protected override IBindingSource GetDataSource()
	{
		return source;
	}

	protected override string GetDisplayName()
	{
		if (rackIndex == 0)
			return string.Format(StringTable2.Get(-1952162174), pluginIndex + 1);

		return string.Format(StringTable2.Get(-1952162132), rackIndex, pluginIndex + 1);
	}
}
