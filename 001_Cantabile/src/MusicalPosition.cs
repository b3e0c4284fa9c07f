/*
 * Holds a song position as a zero-based Measure and a fractional Beat, and converts to and from
 * one-based text: formatting adds one to each field and parsing subtracts it. The struct is also
 * exchanged with native conversion calls, so its two fields form a fixed layout.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

public struct MusicalPosition
{
    public int Measure;
    public double Beat;

    public MusicalPosition(int measure, double beat)
    {
        Measure = measure;
        Beat = beat;
    }

    public override string ToString()
    {
        return string.Format(StringTable2.cca(-1952128286), Measure + 1, Beat + 1);
    }

    public string FormatInvariant()
    {
        return FormatInvariant(Measure, Beat);
    }

    public string FormatTruncated()
    {
        return FormatTruncated(Measure, Beat);
    }

    public static string FormatInvariant(int measure, double beat)
    {
        return string.Format(CultureInfo.InvariantCulture, StringTable2.cca(-1952128286), measure + 1, beat + 1);
    }

    public static string FormatTruncated(int measure, double beat)
    {
        // The cast truncates after adding one, so a beat of 1.75 prints as 2.
        return string.Format(CultureInfo.InvariantCulture, StringTable2.cca(-1952068751), measure + 1, (int)(beat + 1));
    }

    public static bool TryParse(string str, out MusicalPosition result)
    {
        result.Measure = 0;
        result.Beat = 0;

        var parts = str.Split(' ').Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToArray();
        if (parts.Length < 1 || parts.Length > 2)
            return false;

        if (parts.Length >= 1)
        {
            // NumberStyles.None allows digits only, so a sign or spaces fail; input "1" becomes
            // Measure 0, and "0" is rejected below.
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out result.Measure))
                return false;
            result.Measure--;
            if (result.Measure < 0)
                return false;
        }

        // The beat is optional and stays 0 when omitted; "5 2.5" gives Measure 4 and Beat 1.5.
        if (parts.Length >= 2)
        {
            if (!double.TryParse(parts[1], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result.Beat))
                return false;
            result.Beat--;
            if (result.Beat < 0)
                return false;
        }

        return true;
    }

    private string FormatJson()
    {
        return string.Format(StringTable2.cca(-1952128371), Measure + 1, Beat + 1);
    }

    public static MusicalPosition ParseJson(string literal)
    {
        try
        {
            var parts = literal.Split(':');
            // Parses with the current culture, and any failure, including a missing second part,
            // surfaces as InvalidDataException.
            return new MusicalPosition(int.Parse(parts[0]) - 1, double.Parse(parts[1]) - 1);
        }
        catch
        {
            throw new InvalidDataException(StringTable2.cca(-1952128381));
        }
    }
}
