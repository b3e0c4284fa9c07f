/*
 * Holds a start and end ParsedValue written as "start-end" and parsed back from that text, where a
 * single value with no dash becomes a range whose end equals its start.
 */
using System;

struct LoopRange
{
    public ParsedValue Start;
    public ParsedValue End;

    public override string ToString()
    {
        return Format();
    }

    public string Format()
    {
        return string.Format("{0}-{1}", Start.ToString(), End.ToString());
    }

    public static bool TryParse(string text, out LoopRange range)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            range = default(LoopRange);
            return false;
        }
        range = default(LoopRange);
        // Splitting on every dash means text with two or more dashes gives three or more parts and
        // is rejected.
        string[] array = text.Split(new char[]
        {
            '-'
        });
        if (array.Length < 1 || array.Length > 2)
        {
            return false;
        }
        if (!ParsedValue.TryParse(array[0], out range.Start))
        {
            return false;
        }
        if (array.Length > 1)
        {
            ParsedValue.TryParse(array[1], out range.End);
        }
        else
        {
            range.End = range.Start;
        }
        return true;
    }

    /// <summary>
    /// The success flag is ignored, so invalid input returns the range as TryParse left it, which
    /// is the default value for blank text.
    /// </summary>
    public static LoopRange Parse(string text)
    {
        LoopRange result;
        LoopRange.TryParse(text, out result);
        return result;
    }
}
