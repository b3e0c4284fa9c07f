/// <summary>
/// Converts between signed semitone counts and text. ParseInterval reads and FormatOffset writes a
/// compact "octaves.semitones" notation, and the other methods build spoken descriptions from
/// localized interval names. ShiftInterval chains these steps: it parses, adds a delta, clamps, and
/// formats both forms.
/// </summary>
internal static class IntervalFormatter
{
    /// <summary>
    /// Indexed by the semitones within an octave, 1 to 11; slot 0 is never read because callers
    /// skip a zero remainder. The names are translated once, when the class is first used.
    /// </summary>
    private static string[] interval_descriptors = new string[] {
        string.Empty,
        Localizer.Translate("semitone"),
        Localizer.Translate("tone"),
        Localizer.Translate("minor third"),
        Localizer.Translate("major third"),
        Localizer.Translate("fourth"),
        Localizer.Translate("augmented fourth"),
        Localizer.Translate("diatonic fifth"),
        Localizer.Translate("augmented fifth"),
        Localizer.Translate("major sixth"),
        Localizer.Translate("minor seventh"),
        Localizer.Translate("major seventh"),
    };

    // Parse an optional sign followed by octaves and an optional
    // ".semitones" part.  Values outside -127..127 give zero.
    public static int ParseInterval(string str)
    {
        var p = new GuiKit.StringPointer(str);
        p.SkipWhiteSpace();

        // Read +/- indicator
        int sign = 1;
        if (p[0] == '+')
        {
            p++;
        }
        else if (p[0] == '-')
        {
            sign = -1;
            p++;
        }

        p.SkipWhiteSpace();

        // Parse octaves and semitones
        int octaves = 0;
        p.ParseInt(ref octaves);
        int semiTones = 0;
        if (p[0] == '.')
        {
            p++;
            p.ParseInt(ref semiTones);
        }

        // The sign applies to both parts, and semitones are not limited to 11: "-1.3" gives -15
        // and "1.15" gives 27.
        int result = (octaves * 12 + semiTones) * sign;
        if (result < -127 || result > 127)
            return 0;

        return result;
    }

    public static string FormatOffset(int semiTones, string zeroText)
    {
        if (semiTones == 0)
            return zeroText;

        int sign = semiTones < 0 ? -1 : 1;
        semiTones = System.Math.Abs(semiTones);
        int octaves = semiTones / 12;
        int remainder = semiTones % 12;
        // Example: -15 gives "-1.3", which ParseInterval reads back as -15.
        return string.Format("{0}{1}.{2}", sign < 0 ? "-" : "+", octaves, remainder);
    }

    public static string FormatInterval(int semiTones)
    {
        if (semiTones == 0)
            return Localizer.Translate("tonic (no transpose)");

        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        // Handle negatives
        if (semiTones < 0)
        {
            sb.Append(Localizer.Translate("Down"));
            semiTones = -semiTones;
        }
        else
        {
            sb.Append(Localizer.Translate("Up"));
        }

        // Example: 15 gives "Up an octave and minor third", and 24 gives "Up 2 octaves".
        if (semiTones >= 12)
        {
            int octaves = semiTones / 12;
            if (octaves == 1)
                sb.Append(Localizer.Translate(" an octave"));
            else
                sb.AppendFormat(Localizer.Translate(" {0} octaves"), octaves);
            semiTones = semiTones % 12;
            if(semiTones != 0)
                sb.Append(Localizer.Translate(" and"));
        }

        if (semiTones != 0)
        {
            sb.Append(' ');
            // semiTones is 1 to 11 here, which is inside the descriptor table.
            sb.Append(interval_descriptors[semiTones]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Like FormatInterval but without a direction word, so 15 and -15 both give "1 octave, minor
    /// third".
    /// </summary>
    public static string FormatShortInterval(int semiTones)
    {
        if (semiTones == 0)
            return Localizer.Translate("tonic (no transpose)");

        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        // Handle negatives
        if (semiTones < 0)
        {
            semiTones = -semiTones;
        }

        if (semiTones >= 12)
        {
            int octaves = semiTones / 12;
            if (octaves == 1)
                sb.Append(Localizer.Translate("1 octave"));
            else
                sb.AppendFormat(Localizer.Translate("{0} octaves"), octaves);
            semiTones = semiTones % 12;
            if (semiTones != 0)
                sb.Append(Localizer.Translate(", "));
        }

        if (semiTones != 0)
        {
            sb.Append(interval_descriptors[semiTones]);
        }

        return sb.ToString();
    }

    public static string FormatBoth(int semiTones)
    {
        // Example: 15 gives "+1.3 (1 octave, minor third)"; 0 gives "0" followed by the tonic text
        // in parentheses.
        return string.Format("{0} ({1})", FormatOffset(semiTones, "0"), FormatShortInterval(semiTones));
    }

    public static string ShiftInterval(string str, int delta)
    {
        // Out-of-range text parses as 0, so the shift then starts from zero. The sum is clamped to
        // -127..127; e.g. "+1.0" with delta 2 gives 14, shown as "+1.2 (1 octave, tone)".
        int amount = ParseInterval(str) + delta;
        if (amount <= -127)
            amount = -127;
        if (amount >= 127)
            amount = 127;
        return FormatBoth(amount);
    }
}
