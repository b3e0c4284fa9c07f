/*
 * Stores the settings of a MIDI control-change latch filter item: a channel mask, a source and a
 * target controller, a string of target values and an edge-trigger flag. Each setter stores the
 * new value and reports it through SetValueAndNotify under its own fixed index. GetTitle builds a
 * localized one-line summary from these settings.
 */
using System.Linq;
using System.Text;
using Cantabile.Core;

sealed class CCLatchItem : MidiFilterItem
{
	uint _channelMask;
	int _sourceController;
	int _targetController;

	public CCLatchItem() : base(MidiFilterItemType.CCLatch)
	{
		// These defaults set all 16 low mask bits, use controller 0 as the source and use -1 for
		// the target, which GetTitle treats as having no separate target.
		ChannelMask = 0xFFFF;
		SourceController = 0;
		TargetController = -1;
		TargetValues = "64";
	}


	[Configurable("channelMask")]
	public uint ChannelMask
	{
		get { return _channelMask; }
		// The assignment runs first, so SetValueAndNotify receives the new value.
		set { SetValueAndNotify(3, _channelMask = value); }
	}

	[Configurable("sourceController")]
	public int SourceController
	{
		get { return _sourceController; }
		set { SetValueAndNotify(4, _sourceController = value); }
	}

	[Configurable("targetController")]
	public int TargetController
	{
		get { return _targetController; }
		set { SetValueAndNotify(5, _targetController = value); }
	}


	string _targetValues;
	[Configurable("targetValues")]
	public string TargetValues
	{
		get { return _targetValues; }
		set { SetValueAndNotify(12, _targetValues = value); }
	}


	bool _edgeTriggered = true;
	[Configurable("edgeTriggered")]
	public bool EdgeTriggered
	{
		get { return _edgeTriggered; }
		set { SetValueAndNotify(13, _edgeTriggered = value); }
	}

	public override string GetTitle()
	{
		{
			// A mask of 0 or a negative source controller counts as not configured, and the rest
			// of the summary is skipped.
			if (ChannelMask == 0 || SourceController < 0)
				return Localizer.Localize("CantabileApp.CCLatch.NotConfigured");

			StringBuilder sb = new StringBuilder();
			sb.AppendFormat(Localizer.Localize("CantabileApp.CCLatch.OnCC"), SourceController);
			// For example, source 64 with target -1 or 64 gives no "From" part, while source 64
			// with target 11 appends it with 11.
			if (SourceController != TargetController && TargetController != -1)
				sb.AppendFormat(Localizer.Localize("CantabileApp.CCLatch.From"), TargetController);
			sb.AppendFormat(Localizer.Localize("CantabileApp.CCLatch.ToggleBetween"), TargetValues, FormatByteValue(ChannelMask));
			if (EdgeTriggered)
				sb.Append(Localizer.Localize("CantabileApp.CCLatch.EdgeTriggered"));
			return sb.ToString();
		}
	}
}
