/*
 * Holds a time signature as a numerator and denominator, compares by both values, and parses text
 * of the form n/d. ParseJson throws on malformed text. TryParse turns that into false and also
 * rejects signatures outside the IsValid range. The exponent helpers map a power-of-two
 * denominator to its base-2 exponent and back.
 */
using System.IO;

public struct TimeSignature2
{
    public int Numerator;
    public int Denominator;

    public TimeSignature2(int numerator, int denominator)
    {
        Numerator = numerator;
        Denominator = denominator;
    }

    /// <summary>
    /// Counts bits by halving until 1 is reached: 8 goes 8, 4, 2, 1 and gives 4; any value of 1 or
    /// less gives 1.
    /// </summary>
    public static int ComputeBitLength(int value)
    {
        int remaining = value;
        int bits = 1;
        while (remaining > 1)
        {
            remaining >>= 1;
            bits++;
        }
        return bits;
    }

    public int GetDenominatorExponent()
    {
        // For a power-of-two denominator this is its exponent: 8 gives 4 - 1 = 3.
        return ComputeBitLength(Denominator) - 1;
    }

    public void SetDenominatorExponent(int exponent)
    {
        Denominator = 1 << exponent;
    }

    public override string ToString()
    {
        return string.Format(StringTable2.cca(-1952062625), Numerator, Denominator);
    }

    public override bool Equals(object obj)
    {
        return obj is TimeSignature2 other && this == other;
    }

    public override int GetHashCode()
    {
        return Numerator.GetHashCode() ^ Denominator.GetHashCode();
    }

    public static bool operator ==(TimeSignature2 a, TimeSignature2 b)
    {
        return a.Numerator == b.Numerator && a.Denominator == b.Denominator;
    }

    public static bool operator !=(TimeSignature2 a, TimeSignature2 b)
    {
        return a.Numerator != b.Numerator || a.Denominator != b.Denominator;
    }

    private string FormatJson()
    {
        return ToString();
    }

    public bool IsValid()
    {
        // Accepts numerators from 2 to 12 and only power-of-two denominators from 1 to 32.
        if (Numerator < 2 || Numerator > 12)
            return false;

        switch (Denominator)
        {
            case 1:
            case 2:
            case 4:
            case 8:
            case 16:
            case 32:
                return true;
            default:
                return false;
        }
    }

    public static bool TryParse(string text, out TimeSignature2 result)
    {
        try
        {
            result = ParseJson(text);
            // A parsed but invalid signature returns false, with result still holding the parsed
            // values.
            if (!result.IsValid())
                return false;
            return true;
        }
        catch
        {
            result = default(TimeSignature2);
            return false;
        }
    }

    public static TimeSignature2 ParseJson(string literal)
    {
        try
        {
            var parts = literal.Split('/');
            // Exactly one '/' is required: "4/4" parses, while "4" or "4/4/4" fall through to the
            // exception, as do non-numeric parts.
            if (parts.Length == 2)
                return new TimeSignature2(int.Parse(parts[0]), int.Parse(parts[1]));
        }
        catch
        {
        }
        throw new InvalidDataException(StringTable2.cca(-1952128381));
    }
}
