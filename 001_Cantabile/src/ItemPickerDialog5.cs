/*
 * Dialog that edits a media player rack's audio ports in a RoutingPanel, acting as the panel's
 * host. The constructor builds the panel's view above OK and Cancel buttons. Through the host
 * methods the panel gets its groups from the rack, may add secondary groups only, has no channels
 * to offer and has routing turned off.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class ItemPickerDialog5 : GuiKit.Dialog, RoutingPanel.IRoutingHost
{
	private MediaPlayerRack rack;
	private RoutingPanel routingPanel;

	public ItemPickerDialog5(MediaPlayerRack rack)
	{
		this.rack = rack;
		routingPanel = new RoutingPanel();
		Resizeable = true;
		Title = string.Format(Localizer.Localize(StringTable2.Get(-1952096501)), rack.ReadName());
		// The minimum size keeps the routing panel and buttons usable while the dialog can be
		// resized.
		MinimumSize = new GuiKit.Size(540, 300);

		var layout = new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical);
		layout.Padding = new GuiKit.EdgeInsets(10);
		layout.Spacing = 10;
		layout.InitSubViews = new GuiKit.Forms.View[]
		{
			routingPanel.BuildView(this),
			new GuiKit.Forms.OKCancelButtons(GuiKit.Orientation.Horizontal)
		};
		Content = layout;

		routingPanel.Bind(null);
	}

	public override void ApplyChanges()
	{
		base.ApplyChanges();
		// Commits only after base.ApplyChanges; every group is cast to ChannelGroup2, matching
		// GetGroupType.
		rack.CommitAudioPorts(routingPanel.EnumerateGroups().Cast<ChannelGroup2>().ToList());
	}

	public bool IsPrimaryAllowed()
	{
		return false;
	}

	public bool IsSecondaryAllowed()
	{
		return true;
	}

	public bool IsRoutingEnabled()
	{
		return false;
	}

	/// <summary>
	/// The groups the panel starts with come from the rack's audio ports for its files.
	/// </summary>
	public IEnumerable<IChannelCollection> GetGroups()
	{
		return rack.BuildAudioPortsForFiles();
	}

	public IChannelCollection CreateGroup(bool primary)
	{
		// Primary groups are disallowed by IsPrimaryAllowed, so the panel never makes the request
		// that reaches this throw.
		if (primary)
			throw new InvalidOperationException();
		return new ChannelGroup2();
	}

	/// <summary>
	/// No channels are ever offered, whatever includeAll is.
	/// </summary>
	public IEnumerable<KeyValuePair2> GetChannels(bool includeAll)
	{
		yield break;
	}

	public bool ShouldResetCache()
	{
		return true;
	}

	public bool IsAutoAssignEnabled()
	{
		return false;
	}

	public string ClipboardFormat()
	{
		return StringTable2.Get(-1952096466);
	}

	/// <summary>
	/// New and committed groups must be this type, because ApplyChanges casts every group to it.
	/// </summary>
	public Type GetGroupType()
	{
		return typeof(ChannelGroup2);
	}

	public Type GetChannelType()
	{
		return typeof(PortAssignmentSet);
	}
}
