/*
 * A parsed time position of one of several kinds, with only the fields for its Kind filled in.
 * Parse and TryParse both delegate to DoParse, which trims the input and takes an optional sign.
 * It then tries, in this order, percent, 'n'-suffixed opaque, colon-separated real time,
 * space-separated bar and beat, and finally a lone bar number. Parse wraps any failure in a
 * FormatException; TryParse returns false and a default value instead.
 */
using System;
using System.Linq;
using Cantabile.Utils;
using GuiKit;

public struct TimeCode
{
    public TimeCodeKind Kind;
    /// <summary>
    /// -1 or +1 when the text had an explicit sign; otherwise left at 0.
    /// </summary>
    public int Sign;
    public long OpaqueValue;
    public double Seconds;
    public int Bar;
    public double Beat;
    public double Fraction;

    // Parse a time code string in one of the formats:
    //	xxN       Opaque Sample
    //  xxx%	  Percent
    //	hh:mm:ss  Real Time
    //	mm:ss     Real Time
    //	bar beat  Musical Time
    //	bar       Musical Time
    static string ReadDigits(StringPointer sz)
    {
        // Returns the run of digits at the pointer's position, or an empty string if there are
        // none, and leaves the pointer just past it.
        var start = sz.Position;
        while (char.IsDigit(sz[0]))
        {
            sz++;
        }

        return sz.Extract(start, sz.Position);
    }

    public static TimeCode Parse(string str)
    {
        try
        {
            return DoParse(str);
        }
        catch (Exception x)
        {
            throw new FormatException("Unrecognised time format", x);
        }
    }

    // Try parse
    public static bool TryParse(string str, out TimeCode value)
    {
        try
        {
            value = DoParse(str);
            return true;
        }
        catch
        {
            value = new TimeCode();
            return false;
        }
    }

    static TimeCode DoParse(string str)
    {
        str = str.Trim();

        TimeCode tc = new TimeCode();

        // Check for sign
        if (str[0] == '+' || str[0] == '-')
        {
            tc.Sign = str[0] == '-' ? -1 : +1;
            str = str.Substring(1);
        }

        // Percent
        int i = str.IndexOf('%');
        if (i >= 0)
        {
            // The '%' must be the last character; e.g. '50%' gives Fraction 0.5.
            if (i != str.Length - 1)
                throw new FormatException();

            tc.Kind = TimeCodeKind.Fraction;
            tc.Fraction = double.Parse(str.Substring(0, i)) / 100.0;
            return tc;
        }

        // Opaque?
        i = str.IndexOfAny(new char[] { 'n', 'N' });
        if (i >= 0)
        {
            // The letter must be the final character; e.g. '1200N' gives OpaqueValue 1200.
            if (i != str.Length - 1)
                throw new FormatException();

            tc.Kind = TimeCodeKind.Opaque;
            tc.OpaqueValue = long.Parse(str.Substring(0, i));
            return tc;
        }

        // Parse next section
        if (str.Contains(':'))
        {
            string[] parts = str.Split(new char[] { ':' });
            for (i = 0; i < parts.Length; ++i)
            {
                // Empty fields count as zero, so ':30' means 0 minutes and 30 seconds.
                if (string.IsNullOrWhiteSpace(parts[i]))
                    parts[i] = "0";
            }

            if (parts.Length == 3)
            {
                // Parts time
                var hours = int.Parse(parts[0]);
                var minutes = int.Parse(parts[1]);
                var seconds = double.Parse(parts[2]);

                tc.Kind = TimeCodeKind.RealTime;
                // e.g. '1:02:03.5' gives 3600 + 120 + 3.5 = 3723.5 seconds.
                tc.Seconds = hours * 60 * 60 + minutes * 60 + seconds;

                return tc;
            }
            else if (parts.Length == 2)
            {
                // Parts time
                var minutes = int.Parse(parts[0]);
                var seconds = double.Parse(parts[1]);

                tc.Kind = TimeCodeKind.RealTime;
                tc.Seconds = minutes * 60 + seconds;
                return tc;
            }
            else
            {
                throw new FormatException();
            }
        }
        else if (str.Contains(' '))
        {
            string[] parts = str.Split(new char[] { ' ' });
            // Exactly one space may separate bar and beat, e.g. '12 3.5'; two spaces split into
            // three parts and fail.
            if (parts.Length != 2)
                throw new FormatException();

            tc.Kind = TimeCodeKind.MusicalTime;
            tc.Bar = int.Parse(parts[0]);
            tc.Beat = double.Parse(parts[1]);
            return tc;
        }
        else
        {
            tc.Kind = TimeCodeKind.MusicalTime;
            tc.Bar = int.Parse(str);
            // A bare number means the start of that bar, e.g. '12' gives bar 12, beat 1.
            tc.Beat = 1.0;
            return tc;
        }
    }


}
