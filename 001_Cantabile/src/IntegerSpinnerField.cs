/*
 * A text field for whole numbers whose spinner, parsing and display all go through
 * IntervalFormatter, and which rewrites its text in formatted form on losing focus.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class IntegerSpinnerField : TextField
{
    public IntegerSpinnerField()
    {
        Width = 290;
        HasSpinner = true;
        SpinnerFunction = IntervalFormatter.ShiftInterval;
    }

    public int GetIntValue() => IntervalFormatter.ParseInterval(Text);

    public void SetIntValue(int value) => Text = IntervalFormatter.FormatBoth(value);

    protected override void OnKillFocus()
    {
        SetIntValue(GetIntValue());
        base.OnKillFocus();
    }
}
