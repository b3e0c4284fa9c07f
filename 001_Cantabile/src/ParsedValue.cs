/*
 * Holds either a numeric time value or a musical position, with isNumber telling which field is
 * meaningful, and converts between that value and text.
 */
using System;

struct ParsedValue
{
    public ParsedValue(MusicalPosition node)
    {
        this.node = node;
        number = 0;
        isNumber = false;
    }

    public ParsedValue(double number)
    {
        node = default(MusicalPosition);
        this.number = number;
        isNumber = true;
    }

    public override string ToString()
    {
        return FormatValue();
    }

    public string FormatValue()
    {
        if (isNumber)
        {
            // Numbers are formatted as time spans, and positions in invariant form.
            return TimeSpanFormatter.FormatTimeSpan(number);
        }
        else
        {
            return node.FormatInvariant();
        }
    }

    public static bool TryParse(string str, out ParsedValue value)
    {
        if (string.IsNullOrWhiteSpace(str))
        {
            value = default(ParsedValue);
            return false;
        }

        // Only the text before the first '-' is parsed, so for "1:00-2:00" the parsers see "1:00".
        str = str.Split('-')[0];

        double d;
        // Time parsing is tried first, so text that is valid in both forms becomes a number.
        if (TimeSpanFormatter.TryParseTime(str, out d))
        {
            value = new ParsedValue(d);
            return true;
        }

        MusicalPosition position;
        if (MusicalPosition.TryParse(str, out position))
        {
            value = new ParsedValue(position);
            return true;
        }

        value = default(ParsedValue);
        return false;
    }

    public static ParsedValue Parse(string str)
    {
        ParsedValue value;
        // A failed parse is ignored and yields the default value: isNumber false with a default
        // position.
        TryParse(str, out value);
        return value;
    }



    public MusicalPosition node;
    public double number;
    public bool isNumber;
}
