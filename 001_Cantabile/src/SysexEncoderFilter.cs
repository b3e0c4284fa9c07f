/*
 * A MIDI filter item whose settings each store a field and then report the new value through
 * SetValueAndNotify under a fixed numeric ID. Setting the sysex pattern rebuilds a
 * BitPatternMatcher and the ChannelInfoControl that wraps it. The title depends on the channel
 * mask, the pattern and whether the matcher reports an error.
 */
using Cantabile;
using Cantabile.Core;

internal sealed class SysexEncoderFilter : MidiFilterItem
{
	public SysexEncoderFilter()
					: base(MidiFilterItemType.SysexEncoder)
	{
	}

	BitPatternMatcher patternTable;
	ChannelInfoControl channelInfo;

	/// <summary>
	/// Before any pattern is set, this returns null, and GetTitle then shows its fallback title.
	/// </summary>
	[Configurable("sysexPattern")]
	public string SysexPattern
	{
		get
		{
			if (patternTable != null)
			{
				return patternTable.GetPattern();
			}
			else
				return null;
		}
		set
		{
			// Each assignment builds a new matcher: three variables are registered with IDs 1, 2
			// and 3 before the pattern is parsed. A new channel-info control is then built over
			// it, and its handle is passed on.
			patternTable = new BitPatternMatcher();
			patternTable.AddVariable(StringTable2.cca(-1952103545), 1);
			patternTable.AddVariable(StringTable2.cca(-1952103490), 2);
			patternTable.AddVariable(StringTable2.cca(-1952103504), 3);
			patternTable.SetPattern(value);
			channelInfo = new ChannelInfoControl(patternTable);
			SetValueAndNotify(80, channelInfo.GetHandle());
		}
	}

	public string GetSysexPattern()
	{
		if (patternTable == null)
			return null;

		// Despite the name, this returns the matcher's error, and null when no pattern has been
		// set.
		return patternTable.GetError();
	}

	/// <summary>
	/// Defaults to the low 16 bits set, 65535.
	/// </summary>
	uint channelMask = (1u << 16) - 1;
	[Configurable("channelMask")]
	public uint ChannelMask
	{
		get
		{
			return channelMask;
		}
		set
		{
			SetValueAndNotify(3, channelMask = value);
		}
	}

	ControllerKind controllerKind;
	[Configurable("controllerKind")]
	public ControllerKind ControllerKind
	{
		get
		{
			return controllerKind;
		}
		set
		{
			SetValueAndNotify(72, (int)(controllerKind = value));
		}
	}

	int controller = -1;
	[Configurable("controller")]
	public int Controller
	{
		get
		{
			return controller;
		}
		set
		{
			SetValueAndNotify(4, controller = value);
		}
	}

	int matchValue = -1;
	[Configurable("value")]
	public int Value
	{
		get
		{
			return matchValue;
		}
		set
		{
			SetValueAndNotify(81, matchValue = value);
		}
	}

	private bool suppress = true;
	[Configurable("suppress")]
	public bool Suppress
	{
		get
		{
			return suppress;
		}
		set
		{
			suppress = value;
			// The inverse of the stored flag is reported, so suppress = true sends false.
			SetValueAndNotify(7, !value);
		}
	}


	public override string GetTitle()
	{
		// A mask of 0 or a missing pattern gives the fallback title. Otherwise the pattern is
		// shown, with an extra marker string in front when the matcher reports an error.
		if (channelMask == 0 || SysexPattern == null)
			return Localizer.Localize(StringTable2.cca(-1952104427));

		return string.Format(Localizer.Localize(StringTable2.cca(-1952104399)), GetSysexPattern() != null ? StringTable2.cca(-1952104346) : string.Empty, SysexPattern);
	}
}
