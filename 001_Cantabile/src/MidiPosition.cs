/*
 * Converts 14-bit values (0–16383) between text and integers. Parse accepts a single number, or
 * two dot-separated parts of 0–127 each, taken as the high and low seven bits. TryParse wraps
 * Parse so that it never throws. FormatPosition renders a value by the shared CurrentFormat, and
 * AddClamped offsets a value within range.
 */
using System;
using Cantabile.Core;

internal static class MidiPosition
{
    /// <summary>
    /// Shared static state: setting it changes the output of every later FormatPosition call.
    /// </summary>
    public static RpnFormat CurrentFormat;

    public static bool TryParse(string a, out int b)
    {
        try
        {
            b = MidiPosition.Parse(a);
            return true;
        }
        catch
        {
            // Any failure in Parse becomes false, with the output set to 0.
            b = 0;
            return false;
        }
    }
    public static int Parse(string a)
    {
        try
        {
            // Null input also throws here and, like every other failure, is rethrown below as the
            // localized FormatException.
            string[] b = a.Split(new char[] { '.' });
            // Two or more dots give three or more parts and are rejected.
            if (b.Length < 1 || b.Length > 2)
            {
                throw new FormatException();
            }
            int d = 0;
            if (b.Length == 1)
            {
                d = int.Parse(b[0]);
            }
            else if (b.Length == 2)
            {
                int r = int.Parse(b[0]);
                int w = int.Parse(b[1]);
                if (r < 0 || r > 127 || w < 0 || w > 127)
                {
                    throw new FormatException();
                }
                // Example: "3.5" gives 3 << 7 | 5 = 389.
                d = r << 7 | w;
            }
            // Only the single-number form can fail this check; "16384" and "-1" are rejected here.
            if (d < 0 || d > 16383)
            {
                throw new FormatException();
            }
            return d;
        }
        catch
        {
            throw new FormatException(Localizer.Localize(StringTable2.cca(-1952101699)));
        }
    }
    public static string FormatPosition(int a)
    {
        switch (MidiPosition.CurrentFormat)
        {
            case RpnFormat.Separate:
                // Splits a value back into its high and low seven bits: 389 gives 3 and 5.
                return string.Format(StringTable2.cca(-1952068437), a >> 7, a & 127);
            case RpnFormat.ZeroPadded:
                return string.Format(StringTable2.cca(-1952101727), a >> 7, a & 127);
            default:
                return string.Format(StringTable2.cca(-1952079893), a);
        }
    }
    public static int AddClamped(int a, int b)
    {
        // Clamps the sum into 0–16383: 16000 + 500 gives 16383, and 10 + -20 gives 0.
        a += b;
        if (a < 0)
        {
            a = 0;
        }
        if (a > 16383)
        {
            a = 16383;
        }
        return a;
    }
}
