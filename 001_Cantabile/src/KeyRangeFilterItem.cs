/*
 * Configurable MIDI filter item for a key range, with optional transpose, channel change and
 * note-handling flags. Each setter stores its value and passes it to SetValueAndNotify with a
 * fixed id. GetTitle builds a readable summary from the current settings. By default it takes all
 * 16 channels and keys 60 to 84, and suppresses out-of-range notes.
 */
using System.Linq;
using System.Text;

using Cantabile.Core;

sealed class KeyRangeFilterItem : MidiFilterItem
{
	uint _channelMask;
	int _keyRangeLow;
	int _keyRangeHigh;
	int _newChannel;
	int _transpose;
	bool _notesOnly;
	bool _suppressOutOfRangeNotes;
	bool _passthroughOriginalEvent;

	public KeyRangeFilterItem () : base(MidiFilterItemType.KeyRange)
	{
		ChannelMask = 0xffff;
		KeyRangeLow = 60;
		KeyRangeHigh = 84;
		// -1 means no channel change, because GetTitle only reports values of zero and above.
		NewChannel = -1;
		Transpose = 0;
		NotesOnly = false;
		SuppressOutOfRangeNotes = true;
		PassthroughOriginalEvent = false;
	}

	[Configurable("channelMask")]
	public uint ChannelMask
	{
		get { return _channelMask; }
		// The assignment runs before the call, so the value passed on is already stored.
		set { SetValueAndNotify(3, _channelMask = value); }
	}

	[Configurable("keyRangeLow")]
	public int KeyRangeLow
	{
		get { return _keyRangeLow; }
		set { SetValueAndNotify(40, _keyRangeLow = value); }
	}

	[Configurable("keyRangeHigh")]
	public int KeyRangeHigh
	{
		get { return _keyRangeHigh; }
		set { SetValueAndNotify(41, _keyRangeHigh = value); }
	}

	[Configurable("newChannel")]
	public int NewChannel
	{
		get { return _newChannel; }
		set { SetValueAndNotify(6, _newChannel = value); }
	}

	[Configurable("transpose")]
	public int Transpose
	{
		get { return _transpose; }
		set { SetValueAndNotify(33, _transpose = value); }
	}

	[Configurable("notesOnly")]
	public bool NotesOnly
	{
		get { return _notesOnly; }
		set { SetValueAndNotify(39, _notesOnly = value); }
	}

	[Configurable("suppressOutOfRangeNotes")]
	public bool SuppressOutOfRangeNotes
	{
		get { return _suppressOutOfRangeNotes; }
		set { SetValueAndNotify(42, _suppressOutOfRangeNotes = value); }
	}

	[Configurable("")]
	public bool PassthroughOriginalEvent
	{
		get { return _passthroughOriginalEvent; }
		set { SetValueAndNotify(43, _passthroughOriginalEvent = value); }
	}

    public override string GetTitle()
    {
        // A mask of zero selects no channel, so a fixed title replaces the summary.
        if (ChannelMask == 0)
            return Strings.MidiProcessing_KeyRangeEmptyFilter;
        var sb = new StringBuilder();

        sb.AppendFormat(Strings.MidiProcessing_KeyRangeFilter,
			NoteNameFormatter.FormatNote(KeyRangeLow), NoteNameFormatter.FormatNote(KeyRangeHigh),
			FormatByteValue(ChannelMask));

        if (Transpose != 0)
        {
            sb.AppendFormat(Strings.MidiProcessing_KeyRangeTranspose, IntervalFormatter.FormatOffset(Transpose, string.Empty));
        }

        if (NotesOnly)
            sb.Append(Strings.MidiProcessing_KeyRangeNotesOnly);

        if (SuppressOutOfRangeNotes)
            sb.Append(Strings.MidiProcessing_KeyRangeSuppressOutOfRange);

        if (PassthroughOriginalEvent)
            sb.Append(Strings.MidiProcessing_FilterPassthrough);

        // A channel change is shown only when it differs from a sole input channel. NewChannel 2
        // with mask 0x4 (1 << 2) is left out, while the same NewChannel with mask 0xffff shows
        // channel 3, since the title counts from 1.
        if (NewChannel >= 0 && (1 << NewChannel) != ChannelMask)
        {
            sb.AppendFormat(Strings.MidiProcessing_ChangeChannel, NewChannel + 1);
        }

        return sb.ToString();
    }
}
