/*
 * Edits one numeric value, or a list of them, as text whose meaning depends on a BindingPointKind.
 * SetKind picks the range, step and enabled state. Format and Parse convert between stored numbers
 * and display text for each kind, and both run every value through ClampValue. In multi-valued
 * mode the text is a list joined by the culture's list separator, and the caret position decides
 * which item the spinner reads and rewrites. Gain levels use float.MaxValue as a sentinel that
 * skips clamping and has its own localized text.
 */
using Cantabile;
using GuiKit.Forms;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public sealed class BindingPointTextField : TextField
{
    public BindingPointTextField()
    {
        Width = 80;
        HasSpinner = true;
        SetKind(BindingPointKind.Float);
    }

    /// <summary>
    /// Value that Parse returns when text for an integer, program number, gain or float kind cannot
    /// be read; SetKind resets it to 0.
    /// </summary>
    public double fallbackValue;
    /// <summary>
    /// A null bound means no limit on that side; ClampValue applies only the bounds that have a
    /// value.
    /// </summary>
    public double? minimum;
    public double? maximum;

    /// <summary>
    /// Amount added per spinner click for non-gain kinds, multiplied by the click offset.
    /// </summary>
    public double step;
    bool MultiValue;

    BindingPointKind _kind;

    public BindingPointKind GetKind()
    {
        return _kind;
    }

    /// <summary>
    /// Every call first restores the defaults (fallback 0, step 1, no bounds), so a kind keeps only
    /// the settings its own case sets. Object and Variant leave Enabled as it was.
    /// </summary>
    public void SetKind(BindingPointKind kind)
    {
        fallbackValue = 0;
        step = 1;
        minimum = null;
        maximum = null;
        _kind = kind;

        switch (_kind)
        {
            // Format has no text form for these kinds, so the field is disabled.
            case BindingPointKind.None:
            case BindingPointKind.Midi:
            case BindingPointKind.Command:
            case BindingPointKind.Switch:
            case BindingPointKind.Count:
                this.Enabled = false;
                break;

            case BindingPointKind.Index:
                this.Enabled = true;
                step = 1;
                minimum = 0;
                break;

            case BindingPointKind.ProgramNumber:
                this.Enabled = true;
                step = 1;
                minimum = 0;
                maximum = 127;
                break;

            case BindingPointKind.Integer:
                this.Enabled = true;
                step = 1;
                break;

            case BindingPointKind.BankedProgramNumber:
                this.Enabled = true;
                step = 1;
                minimum = 0;
                maximum = 2097152;
                break;

            case BindingPointKind.GainLevel:
                this.Enabled = true;
                minimum = 0;
                // The gain maximum is the gain for +30 dB. Step stays at the default 1, although
                // OnSpinnerClick steps gain in dB instead.
                maximum = DecibelConverter.DbToGain(30);
                break;

            case BindingPointKind.PitchBend:
                this.Enabled = true;
                step = 1;
                minimum = 0;
                // Raw pitch bend range is 0..16383, which Format shows shifted down by 8192.
                maximum = 16383;
                break;

            case BindingPointKind.Float:
                this.Enabled = true;
                step = 0.01;
                break;

            case BindingPointKind.Object:
            case BindingPointKind.Variant:
                break;
        }
    }

    public bool IsMultiValued()
    {
        return MultiValue;
    }

    public void SetMultiValued(bool value)
    {
        MultiValue = value;
    }

    public static string GetListSeparator()
    {
        // The separator is trimmed so matching uses only its visible character; SetValues adds one
        // space back when joining.
        return CultureInfo.CurrentCulture.TextInfo.ListSeparator.Trim();
    }

    /// <summary>
    /// Yields every start position of value in str, compared without regard to case. After a match
    /// the position jumps past it, so matches never overlap.
    /// </summary>
    public static IEnumerable<int> IndexesOf(string str, string value)
    {
        for (int pos = 0; pos <= str.Length - value.Length; pos++)
        {
            if (string.Compare(str.Substring(pos, value.Length), value, true /* ignoreCase */) == 0)
            {
                yield return pos;
                pos += value.Length;
            }
        }
    }

    /// <summary>
    /// Counts the separators that start before index. Example: in "1, 2, 3" with separator "," the
    /// matches are at 1 and 4; index 3 gives 1, so the caret is in the second item.
    /// </summary>
    public static int CountBefore(string str, string separator, int index)
    {
        int count = 0;
        foreach (var pos in IndexesOf(str, separator))
        {
            if (index <= pos)
                return count;
            count++;
        }
        return count;
    }

    /// <summary>
    /// Yields the pieces between separators. The trailing piece is always yielded, so text with no
    /// separators, including an empty string, gives one piece.
    /// </summary>
    public static IEnumerable<string> SplitBy(string str, string separator)
    {
        int pos = 0;
        foreach (var sep in IndexesOf(str, separator))
        {
            yield return str.Substring(pos, sep - pos);
            pos = sep + separator.Length;
        }
        yield return str.Substring(pos);
    }

    public double[] GetValues()
    {
        // Each piece is trimmed before parsing. A piece that cannot be read becomes the clamped
        // fallback value, so the array has one entry per piece.
        return SplitBy(Text, GetListSeparator()).Select(x => Parse(x.Trim())).ToArray();
    }

    public void SetValues(double[] values)
    {
        if (values == null)
        {
            Text = string.Empty;
            return;
        }

        var str = values.Select(x => Format(x));
        // Items are joined with the separator plus one space; SetCurrentValue relies on this exact
        // layout to work out where each item starts.
        Text = string.Join(GetListSeparator() + " ", str);
    }

    public double GetValue()
    {
        return Parse(Text);
    }

    public void SetValue(double value)
    {
        Text = Format(value);
    }

    /// <summary>
    /// Clamps first, then converts to display text. Index and ProgramNumber are shifted by
    /// ProgramNumberOffset. PitchBend 0..16383 is shown as -8192..8191, so 8192 shows as "0". Kinds
    /// with no case give an empty string.
    /// </summary>
    string Format(double value)
    {
        value = ClampValue(value);

        switch (_kind)
        {
            case BindingPointKind.Integer:
                return ((int)System.Math.Round(value)).ToString();

            case BindingPointKind.Index:
            case BindingPointKind.ProgramNumber:
                return ((int)System.Math.Round(value) + ProgramNumberConverter.ProgramNumberOffset).ToString();

            case BindingPointKind.BankedProgramNumber:
                return ProgramNumberConverter.FormatProgramNumber((int)System.Math.Round(value));

            case BindingPointKind.GainLevel:
                // The gain sentinel is shown as the localized word instead of a dB figure.
                if (value == float.MaxValue)
                    return Localizer.Localize("GainMinusInfinity");
                return DecibelConverter.FormatDecibels(DecibelConverter.GainToDb(value), "0.#");

            case BindingPointKind.PitchBend:
                return ((int)System.Math.Round(value) - 8192).ToString();

            case BindingPointKind.Float:
                return value.ToString("0.000");
        }

        return string.Empty;
    }

    /// <summary>
    /// Reverses Format by undoing the offsets; for PitchBend, "0" gives 8192. Unreadable text gives
    /// fallbackValue, and kinds with no case keep 0. The result is clamped.
    /// </summary>
    double Parse(string str)
    {
        double val = 0;
        switch (_kind)
        {
            case BindingPointKind.Integer:
                int iVal;
                if (int.TryParse(str, out iVal))
                    val = iVal;
                else
                    val = fallbackValue;
                break;

            case BindingPointKind.Index:
            case BindingPointKind.ProgramNumber:
                int i;
                if (int.TryParse(str, out i))
                    val = i - ProgramNumberConverter.ProgramNumberOffset;
                else
                    val = fallbackValue;
                break;

            case BindingPointKind.BankedProgramNumber:
                int n;
                if (ProgramNumberConverter.TryParseProgramNumber(str, out n))
                    val = n;
                else
                    val = fallbackValue;
                break;

            case BindingPointKind.GainLevel:
                // The input and the localized words are both lowercased before Contains compares
                // them.
                if (str.ToLowerInvariant().Contains(Localizer.Localize("GainMinusInfinity").ToLowerInvariant()))
                    return float.MaxValue;
                // Both words are matched anywhere in the text. The sentinel and 0 are returned at
                // once, without passing through the clamp.
                if (str.ToLowerInvariant().Contains(Localizer.Localize("GainMute").ToLowerInvariant()))
                    return 0;

                double dVal;
                if (DecibelConverter.TryParseDecibels(str, out dVal))
                    val = DecibelConverter.DbToGain(dVal);
                else
                    val = fallbackValue;
                break;

            case BindingPointKind.PitchBend:
                int p;
                if (int.TryParse(str, out p))
                    val = p + 8192;
                else
                    val = fallbackValue;
                break;

            case BindingPointKind.Float:
                // Parsing uses the current culture's number format; the empty branch keeps the
                // parsed value.
                if (double.TryParse(str, out val))
                { }
                else
                    val = fallbackValue;
                break;
        }

        return ClampValue(val);
    }

    /// <summary>
    /// Finds the index of the list item that holds the selection's end by counting the separators
    /// before it.
    /// </summary>
    int GetCurrentTextIndex()
    {
        var range = this.Selection;
        return CountBefore(this.Text, GetListSeparator(), range.End);
    }

    /// <summary>
    /// A single-valued field reads the whole text; otherwise only the item under the caret is read.
    /// </summary>
    public double GetCurrentValue()
    {
        if (!IsMultiValued())
            return GetValue();

        int index = GetCurrentTextIndex();
        var ary = GetValues();
        return ary[index];
    }

    public void SetCurrentValue(double value)
    {
        if (!IsMultiValued())
        {
            SetValue(value);
            return;
        }

        // Replaces only the item under the caret, then rewrites the whole text, which reformats
        // and clamps every item.
        int index = GetCurrentTextIndex();
        var ary = GetValues();
        ary[index] = value;
        SetValues(ary);

        // Works out where the edited item starts in the new text by adding each earlier item's
        // formatted length plus the separator and one space. Example: with separator "," and items
        // 1.000 and 2.000, editing index 1 gives a start of 5 + 2 = 7 and selects 7..12.
        int count = 0;
        for (int n = 0; n < index; n++)
        {
            count += Format(ary[n]).Length;
            count += (GetListSeparator()).Length + 1;
        }

        // Selecting the rewritten item keeps the caret on it, so repeated spinner clicks edit the
        // same item.
        Selection = new Range(count, count + Format(ary[index]).Length);
        this.PreventNextSetSel();
    }

    /// <summary>
    /// Gain moves by 0.1 dB per unit of offset, between mute (0) and the sentinel. Example: at
    /// -59.95 dB a step down reaches -60.05, which is at or below -60, so the value becomes 0.
    /// Above +30 dB the value becomes the sentinel.
    /// </summary>
    public override void OnSpinnerClick(int offset)
    {
        if (_kind == BindingPointKind.GainLevel)
        {
            var currentValue = GetCurrentValue();
            if (currentValue == float.MaxValue)
            {
                // From the sentinel only a downward click moves, to +30 dB; upward clicks do
                // nothing.
                if (offset < 0)
                    SetCurrentValue(DecibelConverter.DbToGain(30));
                return;
            }

            if (currentValue == 0)
            {
                // From mute, an offset of exactly 1 jumps to -59.9 dB; any other offset keeps 0.
                if (offset == 1)
                    SetCurrentValue(DecibelConverter.DbToGain(-59.9));
                else
                    SetCurrentValue(0);
                return;
            }

            var value = DecibelConverter.GainToDb(currentValue) + (offset * 0.1);
            if (value <= -60)
            {
                SetCurrentValue(0);
                return;
            }

            if (value > 30)
            {
                SetCurrentValue(float.MaxValue);
                return;
            }

            SetCurrentValue(DecibelConverter.DbToGain(value));
        }
        else
        {
            // Other kinds add step times offset. SetCurrentValue formats through ClampValue, so
            // the bounds still hold.
            var currentValue = GetCurrentValue() + step * offset;
            SetCurrentValue(currentValue);
        }
    }

    /// <summary>
    /// Leaving the field rewrites the text through a parse and format round trip, so unreadable
    /// entries become the fallback and all values are clamped and reformatted.
    /// </summary>
    protected override void OnKillFocus()
    {
        if (IsMultiValued())
        {
            SetValues(GetValues());
        }
        else
        {
            SetValue(GetValue());
        }
    }

    double ClampValue(double value)
    {
        // The sentinel is above any gain maximum, so it is returned before the bounds could clamp
        // it to +30 dB.
        if (_kind == BindingPointKind.GainLevel)
        {
            if (value == float.MaxValue)
                return value;
        }

        if (minimum.HasValue && value < minimum.Value)
            value = minimum.Value;
        if (maximum.HasValue && value > maximum.Value)
            value = maximum.Value;
        return value;
    }

    /// <summary>
    /// Static version of Format for a given kind. It does not clamp, and it shows the gain sentinel
    /// as the dB value of the host's MIDI gain curve at position 1.0. Kinds with no case throw
    /// InvalidOperationException.
    /// </summary>
    public static string FormatForKind(BindingPointKind kind, float value)
    {
        switch (kind)
        {
            case BindingPointKind.Integer:
                return ((int)System.Math.Round(value)).ToString();

            case BindingPointKind.Index:
            case BindingPointKind.ProgramNumber:
                return ((int)System.Math.Round(value) + ProgramNumberConverter.ProgramNumberOffset).ToString();

            case BindingPointKind.BankedProgramNumber:
                return ProgramNumberConverter.FormatProgramNumber((int)System.Math.Round(value));

            case BindingPointKind.GainLevel:
                if (value == float.MaxValue)
                {
                    value = (float)HostController.GetInstance().GetMidiGainCurve().CurveFromPosition(1.0);
                }
                return DecibelConverter.FormatDecibels(DecibelConverter.GainToDb(value), "0.#");

            case BindingPointKind.PitchBend:
                return ((int)System.Math.Round(value) - 8192).ToString();

            case BindingPointKind.Float:
                return value.ToString("0.000");
        }
        throw new System.InvalidOperationException();
    }
}
