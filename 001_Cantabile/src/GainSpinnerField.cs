/*
 * Holds a gain value that is shown and edited as decibel text, converting between gain and dB
 * through DecibelConverter on every read and write. A separately stored value stands in whenever
 * the text is empty or can't be parsed.
 */
using GuiKit.Forms;

/// <summary>
/// A text field for entering a gain level in decibels, with a spinner to nudge the value
/// </summary>
internal sealed class GainSpinnerField : TextField
{
    private double _storedValue;

    public GainSpinnerField()
    {
        Width = 80;
        HasSpinner = true;
    }

    /// <summary>
    /// Steps 0.1 dB per click in the direction given. A field at 0.0 dB clicked down reads -0.1 dB.
    /// Results below -120 dB collapse to zero gain, and results above 30 dB are clamped to 30 dB.
    /// </summary>
    public override void OnSpinnerClick(int direction)
    {
        // Zero gain has no finite dB value to step from. Up jumps straight to -50 dB, and down
        // stays at zero.
        if (GetValue() == 0)
        {
            if (direction == 1)
            {
                SetValue(DecibelConverter.DbToGain(-50));
                return;
            }
            SetValue(0);
            return;
        }

        double db = DecibelConverter.GainToDb(GetValue()) + direction * 0.1;
        if (db < -120)
        {
            SetValue(0);
            return;
        }
        if (db > 30)
            db = 30;
        SetValue(DecibelConverter.DbToGain(db));
    }

    /// <summary>
    /// Empty or unparseable text falls back to GetStoredValue rather than to zero.
    /// </summary>
    public double GetValue()
    {
        if (string.IsNullOrEmpty(Text))
            return GetStoredValue();

        double db;
        if (!DecibelConverter.TryParseDecibels(Text, out db))
            return GetStoredValue();

        return DecibelConverter.DbToGain(db);
    }

    public void SetValue(double gain)
    {
        Text = DecibelConverter.FormatDecibels(DecibelConverter.GainToDb(gain), StringTable2.Get(-1952082979));
    }

    public double GetStoredValue()
    {
        return _storedValue;
    }

    public void SetStoredValue(double value)
    {
        _storedValue = value;
    }

    /// <summary>
    /// Round-trips the typed text through parse and format, so it leaves in canonical form or
    /// reverts to the stored value.
    /// </summary>
    protected override void OnKillFocus()
    {
        // Reformat whatever was typed
        SetValue(GetValue());
        base.OnKillFocus();
    }
}
