/*
 * Provides a resizable dialog that edits a plugin host's audio ports through a RoutingPanel,
 * acting as that panel's host. GetGroups passes the host's port list through Serializer.DeepCopy
 * before handing it out, and ApplyChanges writes the panel's groups back with SetAudioPorts.
 * GetChannels supplies the selectable channels: only tracks when includeAll is set, otherwise
 * buses, then tracks, then the channels of the panel's groups that pass a predicate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

public sealed class ItemPickerDialog3 : Dialog, RoutingPanel.IRoutingHost
{
	PluginHost pluginHost;
	RoutingPanel routingPanel;

	public ItemPickerDialog3(PluginHost host)
	{
		pluginHost = host;
		routingPanel = new RoutingPanel();
		Resizeable = true;
		// The localized title is a format string filled with the host's name.
		Title = string.Format(Localizer.Localize(StringTable2.cca(-1952092649)), host.ReadName());
		MinimumSize = new Size(540, 300);

		LinearLayout vertical = new LinearLayout(Orientation.Vertical);
		vertical.Padding = new EdgeInsets(10);
		vertical.Spacing = 10;
		vertical.InitSubViews = new View[]
		{
			routingPanel.BuildView(this),
			new OKCancelButtons(Orientation.Horizontal),
		};
		Content = vertical;

		routingPanel.Bind(null);
	}
	public override void ApplyChanges()
	{
		base.ApplyChanges();
		// Each panel group is cast to AudioPort; a group of any other type makes Cast throw
		// InvalidCastException.
		pluginHost.SetAudioPorts(routingPanel.EnumerateGroups().Cast<AudioPort>().ToList());
	}
	public bool IsPrimaryAllowed() =>
		true;
	public bool IsSecondaryAllowed() =>
		true;
	public bool IsRoutingEnabled() =>
		true;
	public IEnumerable<IChannelCollection> GetGroups()
	{
		// A null port list yields an empty sequence rather than null.
		if (pluginHost.GetAudioPorts() == null)
			return Enumerable.Empty<IChannelCollection>();

		return Serializer.DeepCopy<List<AudioPort>>(pluginHost.GetAudioPorts());
	}
	public IChannelCollection CreateGroup(bool isInput)
	{
		return new AudioPort(isInput);
	}
	public IEnumerable<KeyValuePair2> GetChannels(bool includeAll)
	{
		int i;

		// With includeAll, exactly one entry per track is produced, keyed by a format string and
		// the track index, and the iterator then stops.
		if (includeAll)
		{
			for (i = 0; i < pluginHost.GetPluginInstance().GetTrackCount(); i++)
				yield return new KeyValuePair2(string.Format(StringTable2.cca(-1952057654), i), pluginHost.GetPluginInstance().GetChannelName(i));

			yield break;
		}

		// Bus and track counts are re-read from the plugin instance on each pass. For example,
		// with 2 buses and 3 tracks this yields 5 entries, buses first, before any group channels.
		for (i = 0; i < pluginHost.GetPluginInstance().GetBusCount(); i++)
			yield return new KeyValuePair2(string.Format(StringTable2.cca(-1952093817), i), string.Format(Localizer.Localize(StringTable2.cca(-1952093777)), pluginHost.GetPluginInstance().GetChannelLabel(i)));
		
		for (i = 0; i < pluginHost.GetPluginInstance().GetTrackCount(); i++)
			yield return new KeyValuePair2(string.Format(StringTable2.cca(-1952092591), i), string.Format(Localizer.Localize(StringTable2.cca(-1952092546)), pluginHost.GetPluginInstance().GetChannelName(i)));

		// As an iterator, this reads the panel's groups only when the caller enumerates, so it
		// reflects edits made up to then.
		foreach (IChannelCollection relay in routingPanel.EnumerateGroups().Where(group => group.__ne097eceea17289181e32b985()))
		{
			// Groups whose name contains a backslash are skipped along with all their channels.
			if (relay.Name.Contains('\\'))
				continue;

			foreach (ConfigurationBase channel in relay.GetItems())
				yield return new KeyValuePair2(string.Format(StringTable2.cca(-1952092575), relay.Name, channel.Name), string.Format(Localizer.Localize(StringTable2.cca(-1952078983)), relay.Name, channel.Name));
		}
	}
	public bool ShouldResetCache() =>
		true;
	public bool IsAutoAssignEnabled() =>
		false;
	public string ClipboardFormat() =>
		StringTable2.cca(-1952092612);
	public Type GetGroupType() =>
		typeof(AudioPort);
	public Type GetChannelType() =>
		typeof (AssignmentBlock);
}
