/*
 * MIDI filter that maps a key range on selected channels to one target note. Every property setter
 * stores its field and then reports the new value through SetValueAndNotify under a fixed id.
 * Because the constructor assigns defaults through the properties, each default is reported too.
 * GetTitle builds a localized summary from the current fields.
 */
using System.Text;
using Cantabile;
using Cantabile.Core;

internal sealed class KeyRangeToNoteFilter : MidiFilterItem {
	private uint channelMask;

	private int keyRangeLow;

	private int keyRangeHigh;

	private int targetNote;

	private bool retriggerable;

	private bool suppressOutOfRangeNotes;

	public KeyRangeToNoteFilter() : base(MidiFilterItemType.KeyRangeToNote) {
		// All 16 low mask bits are set; the default range is 60 to 84 with target 60.
		ChannelMask = 65535u;
		KeyRangeLow = 60;
		KeyRangeHigh = 84;
		TargetNote = 60;
		Retriggerable = false;
		SuppressOutOfRangeNotes = true;
	}

	[Configurable("channelMask")]
	public uint ChannelMask {
		get {
			return channelMask;
		}
		set {
			// The field is assigned inside the argument, so it already holds the new value when
			// SetValueAndNotify runs.
			SetValueAndNotify(3, channelMask = value);
		}
	}

	[Configurable("keyRangeLow")]
	public int KeyRangeLow {
		get {
			return keyRangeLow;
		}
		set {
			SetValueAndNotify(40, keyRangeLow = value);
		}
	}

	[Configurable("keyRangeHigh")]
	public int KeyRangeHigh {
		get {
			return keyRangeHigh;
		}
		set {
			SetValueAndNotify(41, keyRangeHigh = value);
		}
	}

	[Configurable("targetNote")]
	public int TargetNote {
		get {
			return targetNote;
		}
		set {
			SetValueAndNotify(82, targetNote = value);
		}
	}

	[Configurable("retriggerable")]
	public bool Retriggerable {
		get {
			return retriggerable;
		}
		set {
			SetValueAndNotify(83, retriggerable = value);
		}
	}

	[Configurable("suppressOutOfRangeNotes")]
	public bool SuppressOutOfRangeNotes {
		get {
			return suppressOutOfRangeNotes;
		}
		set {
			SetValueAndNotify(42, suppressOutOfRangeNotes = value);
		}
	}

	public override string GetTitle() {
		// An empty channel mask gets a single fixed title and skips every other part.
		if (channelMask == 0) {
			return Localizer.Localize(StringTable2.cca(-1952071980));
		}
		StringBuilder stringBuilder = new StringBuilder();
		// The range, the channel mask and the target note come first, and the optional flags are
		// appended after them.
		stringBuilder.AppendFormat(Localizer.Localize(StringTable2.cca(-1952071828)), NoteNameFormatter.FormatNoteName(keyRangeLow), NoteNameFormatter.FormatNoteName(keyRangeHigh), MidiFilterItem.FormatByteValue(channelMask));
		stringBuilder.AppendFormat(Localizer.Localize(StringTable2.cca(-1952071925)), NoteNameFormatter.FormatNoteName(targetNote));
		if (retriggerable) {
			stringBuilder.Append(Localizer.Localize(StringTable2.cca(-1952071879)));
		}
		if (suppressOutOfRangeNotes) {
			stringBuilder.Append(Localizer.Localize(StringTable2.cca(-1952072019)));
		}
		return ((object)stringBuilder).ToString();
	}
}
