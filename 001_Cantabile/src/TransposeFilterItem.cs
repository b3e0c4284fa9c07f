/*
 * Configurable MIDI transpose filter limited to a key range and a channel mask, with an optional
 * channel change. Each setter stores its value and passes it to SetValueAndNotify with a fixed id.
 * GetTitle summarizes the settings.
 */
using System.Linq;
using System.Text;

using Cantabile.Core;

sealed class TransposeFilterItem : MidiFilterItem
{
	uint _channelMask;
	int _keyRangeMin;
	int _keyRangeMax;
	int _transpose;
	int _newChannel;

    public TransposeFilterItem() : base(MidiFilterItemType.Transpose)
	{
		ChannelMask = 0xffff;
		KeyRangeMin = 0;
		// 0 to 127 is the full MIDI note range, which GetTitle reports as all notes.
		KeyRangeMax = 127;
		Transpose = 0;
		NewChannel = -1;
	}

	[Configurable("channelMask")]
	public uint ChannelMask
	{
		get { return _channelMask; }
		set { SetValueAndNotify(3, _channelMask = value); }
	}

	[Configurable("keyRangeMin")]
	public int KeyRangeMin
	{
		get { return _keyRangeMin; }
		set { SetValueAndNotify(31, _keyRangeMin = value); }
	}

	[Configurable("keyRangeMax")]
	public int KeyRangeMax
	{
		get { return _keyRangeMax; }
		set { SetValueAndNotify(32, _keyRangeMax = value); }
	}

	[Configurable("transpose")]
	public int Transpose
	{
		get { return _transpose; }
		set { SetValueAndNotify(33, _transpose = value); }
	}

	[Configurable("newChannel")]
	public int NewChannel
	{
		get { return _newChannel; }
		set { SetValueAndNotify(6, _newChannel = value); }
	}

    public override string GetTitle()
    {
        // A mask of zero selects no channel, so a fixed title replaces the summary.
        if (ChannelMask == 0)
            return Strings.MidiProcessing_TransposeEmptyFilter;

        var sb = new StringBuilder();

        sb.Append(Strings.MidiProcessing_TransposeName);

        if (KeyRangeMin == 0 && KeyRangeMax == 127)
        {
            sb.Append(Strings.MidiProcessing_TransposeAllNotes);
        }
        else
        {
            sb.AppendFormat(Strings.MidiProcessing_TransposeKeyRange, NoteNameFormatter.FormatNote(KeyRangeMin), NoteNameFormatter.FormatNote(KeyRangeMax));
        }

        sb.Append(FormatByteValue(ChannelMask));


        // A transpose of zero is left out of the title.
        if (Transpose!=0)
        {
            sb.Append(' ');
            sb.Append(IntervalFormatter.FormatInterval(Transpose));
        }

        // Any NewChannel of 0 or more is shown, even when it matches the only channel in the mask.
        // -1 means no change and is left out.
        if (NewChannel >= 0)
        {
            sb.AppendFormat(Strings.MidiProcessing_ChangeChannel, NewChannel + 1);
        }

        return sb.ToString();
    }

}
