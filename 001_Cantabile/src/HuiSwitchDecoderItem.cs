/// <summary>
/// A MIDI filter item that holds a channel mask and a target channel, both defaulting to 1, and
/// reports each change through SetValueAndNotify; its title uses a separate string when the mask is
/// zero.
/// </summary>
internal sealed class HuiSwitchDecoderItem : MidiFilterItem
{
	private uint _channelMask;
	private int _targetChannel;

	public HuiSwitchDecoderItem()
		: base(Cantabile.Core.MidiFilterItemType.HuiSwitchDecoder)
	{
		ChannelMask = 1;
		TargetChannel = 1;
	}

	[Configurable("channelMask")]
	public uint ChannelMask
	{
		get
		{
			return _channelMask;
		}
		set
		{
			SetValueAndNotify(3, _channelMask = value);
		}
	}

	[Configurable("targetChannel")]
	public int TargetChannel
	{
		get
		{
			return _targetChannel;
		}
		set
		{
			SetValueAndNotify(57, _targetChannel = value);
		}
	}

	public override string GetTitle()
	{
		if (_channelMask == 0)
			return Localizer.Localize(StringTable2.GetString(-1952072079));
		// The title adds one to the target channel, so the default of 1 is shown as 2.
		return string.Format(Localizer.Localize(StringTable2.GetString(-1952072178)), MidiFilterItem.FormatByteValue(_channelMask), _targetChannel + 1);
	}
}
