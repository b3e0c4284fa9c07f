/*
 * Converts between semitone counts and text. ParseSemitones reads a signed "octaves.notes" string
 * into a count, and FormatOctaveSemitone writes a count back in that form. The two interval
 * formatters spell a count as octaves plus a name from a table indexed by the leftover semitones.
 * OffsetTranspose chains these: it parses, adds a delta, clamps to ±127 and formats.
 */
using GuiKit;
using System;
using System.Linq;
using System.Text;

static class PitchFormatter
{
	/// <summary>
	/// Indexed by semitones modulo 12, so only entries 1 to 11 are read. Entry 0 is never looked up
	/// because a zero remainder skips the lookup. FormatIntervalShort reads this table and
	/// FormatIntervalLong reads the one below.
	/// </summary>
	static string[] _frenchNoteNames = new string[]
	{
		"",
		Localizer.Localize("Unis"),
		Localizer.Localize("Double dièse"),
		Localizer.Localize("Triple dièse"),
		Localizer.Localize("Quadruple dièse"),
		Localizer.Localize("Quintuple dièse"),
		Localizer.Localize("Onzième dièse"),
		Localizer.Localize("Douzième dièse"),
		Localizer.Localize("Rebécarre"),
		Localizer.Localize("Triple Bécarre"),
		Localizer.Localize("Double Bécarre"),
		Localizer.Localize("Bécarre"),
	};

	static string[] _americanNoteNames = new string[]
	{
		"",
		Localizer.Localize("Unison"),
		Localizer.Localize("Double sharp"),
		Localizer.Localize("Triple sharp"),
		Localizer.Localize("Quadruple sharp"),
		Localizer.Localize("Quintuple sharp"),
		Localizer.Localize("Eleventh sharp"),
		Localizer.Localize("Twelfth sharp"),
		Localizer.Localize("Tripple flat"),
		Localizer.Localize("Triple flat"),
		Localizer.Localize("Double flat"),
		Localizer.Localize("Flat"),
	};



	/// <summary>
	/// Digits before the optional '.' are octaves and digits after it are extra semitones, e.g. "
	/// -1.2" gives -(1*12+2) = -14.
	/// </summary>
	public static int ParseSemitones(string str)
	{
		StringPointer sp = new StringPointer(str);

		// Skip whitespace
		sp.SkipWhiteSpace();

		// Parse sign
		int sign = 1;
		if (sp[0] == '+')
			sp++;
		else if (sp[0] == '-')
		{
			sign = -1;
			sp++;
		}

		// Skip whitespace
		sp.SkipWhiteSpace();

		// Get octaves
		int octaves = 0;
		sp.ParseInt(ref octaves);

		// Get notes
		int notes = 0;
		if (sp[0] == '.')
		{
			sp++;
			sp.ParseInt(ref notes);
		}

		int result = (octaves * 12 + notes) * sign;
		// Out-of-range input yields 0 rather than being clamped, e.g. "+11.0" is 132 and returns
		// 0.
		if (result < -127 || result > 127)
			return 0;
		else
			return result;
	}

	/// <summary>
	/// Inverse of ParseSemitones: -14 gives "-1.2" and 12 gives "+1.0", while zero returns the
	/// caller's unison text.
	/// </summary>
	public static string FormatOctaveSemitone(int notes, string unison)
	{
		if (notes == 0)
		{
			return unison;
		}
		int sign = notes < 0 ? -1 : +1;

		notes = Math.Abs(notes);
		int oct = notes / 12;
		int n = notes % 12;

		return string.Format("{0}{1}.{2}", sign < 0 ? "-" : "+", oct, n);
	}

	public static string FormatIntervalLong(int notes)
	{
		if (notes == 0)
			return Localizer.Localize("Unison");

		StringBuilder sb = new StringBuilder();
		if (notes < 0)
		{
			sb.Append(Localizer.Localize("Down"));
			notes = -notes;
		}
		else
		{
			sb.Append(Localizer.Localize("Up"));
		}

		if (notes >= 12)
		{
			int oct = notes / 12;
			if (oct == 1)
				sb.Append(Localizer.Localize(" an octave"));
			else
				sb.AppendFormat(Localizer.Localize(" {0} octaves"), oct);

			// The remainder is 0 to 11, so any lookup stays in range; 14 gives "Up", " an octave",
			// " and", then a space and entry 2.
			notes = notes % 12;
			if (notes != 0)
				sb.Append(Localizer.Localize(" and"));
		}

		if (notes != 0)
		{
			sb.Append(' ');
			sb.Append(_americanNoteNames[notes]);
		}

		return sb.ToString();
	}

	public static string FormatIntervalShort(int notes)
	{
		if (notes == 0)
			return Localizer.Localize("Unison");

		StringBuilder sb = new StringBuilder();

		// Direction is dropped, so +14 and -14 produce the same text.
		if (notes < 0)
			notes = -notes;

		if (notes >= 12)
		{
			int oct = notes / 12;
			if (oct == 1)
				sb.Append(Localizer.Localize("Octave"));
			else
				sb.AppendFormat(Localizer.Localize("{0} Octaves"), oct);

			notes = notes % 12;
			if (notes != 0)
				sb.Append(Localizer.Localize(" and "));
		}

		if (notes != 0)
		{
			sb.Append(_frenchNoteNames[notes]);
		}

		return sb.ToString();
	}



	public static string FormatInterval(int notesTotal)
	{
		return String.Format("{0} ({1})",
			FormatOctaveSemitone(notesTotal, "0"),
			FormatIntervalShort(notesTotal));
	}

	public static string OffsetTranspose(string rating, int delta)
	{
		// An unparseable or out-of-range rating becomes 0 first, so only the delta remains before
		// clamping.
		int value = ParseSemitones(rating) + delta;
		if (value <= -127)
			value = -127;

		if (value >= 127)
			value = 127;

		return FormatInterval(value);
	}
}
