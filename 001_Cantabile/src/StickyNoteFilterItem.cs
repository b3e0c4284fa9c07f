/*
 * Holds a sticky-note MIDI filter rule: a channel mask, a monophonic flag and a release note. Each
 * setter stores its field and then notifies with its own id. GetTitle shows the rule as monophonic
 * or polyphonic, together with the formatted mask.
 */
using GuiKit.Forms;
using PetaJson;
using System.Text;

internal sealed class StickyNoteFilterItem : MidiFilterItem
{
	public StickyNoteFilterItem()
		: base(Cantabile.Core.MidiFilterItemType.StickyNote)
	{
		// Going through the setter also sends the notification for the default all-channels mask.
		ChannelMask = 0xffff;
	}

	uint _channelMask;
	[Configurable("channelMask")]
	public uint ChannelMask
	{
		get { return _channelMask; }
		set { SetValueAndNotify(3, _channelMask = value); }
	}

	bool _monophonic = true;
	[Configurable("monophonic")]
	public bool Monophonic
	{
		get { return _monophonic; }
		set { SetValueAndNotify(85, _monophonic = value); }
	}

	int _releaseNote = -1;
	[Configurable("releaseNote")]
	public int ReleaseNote
	{
		get { return _releaseNote; }
		set { SetValueAndNotify(86, _releaseNote = value); }
	}

	public override string GetTitle()
	{
		// A zero mask means no channel matches, so a fixed "no rule" text is returned.
		if (_channelMask == 0)
			return LC.Midi_NoStickyNoteRule;

		StringBuilder sb = new StringBuilder();
		sb.AppendFormat(LC.Midi_StickyNoteSummary, _monophonic ? LC.Monophonic : LC.Polyphonic, MidiFilterItem.FormatByteValue(_channelMask));
		return sb.ToString();
	}
}
