/*
 * Parses text as an int that must lie within the optional inclusive bounds, and throws
 * FormatException for non-numeric or out-of-range input.
 */
using System;

internal static class IntRangeParser
{
    public static int ParseIntInRange(string text, int? min, int? max)
    {
        int value;
        if (!int.TryParse(text, out value) || (min.HasValue && value < min.Value) || (max.HasValue && value > max.Value))
        {
            // The message depends on which bounds exist: with min 1 and max 16, both input 0 and
            // input "x" get the two-bound message formatted with 1 and 16.
            if (min.HasValue && max.HasValue)
                throw new FormatException(string.Format(Localizer.Localize(StringTable2.Get(-1951932455)), min.Value, max.Value));
            if (min.HasValue)
                throw new FormatException(string.Format(Localizer.Localize(StringTable2.Get(-1951932439)), min.Value));
            if (max.HasValue)
                throw new FormatException(string.Format(Localizer.Localize(StringTable2.Get(-1951932537)), max.Value));
            throw new FormatException(Localizer.Localize(StringTable2.Get(-1951933348)));
        }
        return value;
    }
}
