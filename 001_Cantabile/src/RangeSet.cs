/*
 * Holds a list of inclusive integer ranges parsed from text such as "1-3, 7" and writes them back
 * joined by commas. The oneBased flag passes number reading and writing to NoteNameFormatter
 * instead of plain integers.
 */
using System.Collections.Generic;
using System.Text;

sealed class RangeSet
{
    public struct IntRange
    {
        public int Start;
        public int End;
    };

    List<IntRange> _ranges = new List<IntRange>();

    public RangeSet()
    {
    }

    public bool TryParseNumber(GuiKit.StringPointer str, bool oneBased, out int n)
    {
        if (oneBased)
            return NoteNameFormatter.TryParseOneBased(str, out n);
        n = 0;
        return str.ParseInt(ref n);
    }


    public void Parse(string str, bool oneBased)
    {
        // Previous ranges are discarded even when the new text is blank.
        _ranges.Clear();

        if (string.IsNullOrWhiteSpace(str))
            return;

        var ss = new GuiKit.StringPointer(str);

        while (ss[0] != 0)
        {
            int n1;
            if (TryParseNumber(ss, oneBased, out n1))
            {
                int n2 = n1;
                ss.SkipWhiteSpace();
                // A dash after the first number starts a range end; if no number follows the dash,
                // the range is the single value.
                if (ss[0] == '-')
                {
                    ss++;
                    ss.SkipWhiteSpace(); 
                    if (!TryParseNumber(ss, oneBased, out n2))
                        n2 = n1;
                }

                // Reversed bounds are swapped, so "5-2" is stored as 2-5.
                if (n1 > n2)
                {
                    int t = n1;
                    n1 = n2;
                    n2 = t;
                }

                // A range that starts right after the previous one ends is merged into it, so
                // "1-3,4-6" gives one range 1-6; overlapping or out-of-order ranges stay separate.
                if (_ranges.Count > 0 && n1 == _ranges[_ranges.Count - 1].End + 1)
                {
                    _ranges[_ranges.Count - 1] = new IntRange { Start = _ranges[_ranges.Count-1].Start, End = n2 };
                }
                else
                {
                    _ranges.Add(new IntRange { Start = n1, End = n2 });
                }
            }
            else
            {
                // Any character that does not start a number, such as a comma or a space, is
                // skipped one at a time.
                ss++;
            }

        }
    }

    public string Format(bool oneBased)
    {
        var sb = new StringBuilder();
        for (int i=0; i< _ranges.Count; i++)
        {
            if (i > 0)
                sb.Append(',');
            var r = _ranges[i];
            if (oneBased)
            {
                // A single-value range is written as one number, and any other range uses the
                // shared two-value format.
                if (r.Start==r.End)
                    sb.Append(NoteNameFormatter.ToStringOneBased(r.Start));
                else
                    sb.AppendFormat(StringTable2.Get(-1952076770), NoteNameFormatter.ToStringOneBased(r.Start), NoteNameFormatter.ToStringOneBased(r.End));
            }
            else
            {
                if (r.Start == r.End)
                    sb.Append(r.Start.ToString());
                else
                    sb.AppendFormat(StringTable2.Get(-1952076770), r.Start, r.End);
            }
        }
        return sb.ToString();
    }
}
