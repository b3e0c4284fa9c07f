/*
 * Holds a program number as text in a spinner field, parsing and formatting it through
 * ProgramNumberConverter. Spinner clicks and focus loss both read the number and write it back, so
 * the text always ends up in formatted form.
 */
using GuiKit.Forms;

internal sealed class BankSelectControl : TextField
{
    public BankSelectControl()
    {
        Width = 120;
        HasSpinner = true;
    }

    public override void OnSpinnerClick(int clickDelta)
    {
        int iVal = GetValue();
        int numAdded = ProgramNumberConverter.AddClamped(iVal, clickDelta);
        SetValue(numAdded);
    }

    public bool IsValid()
    {
        int dummy;
        return ProgramNumberConverter.TryParseProgramNumber(this.Text, out dummy);
    }

    public int GetValue()
    {
        int val;
        // If parsing fails, the result is whatever TryParseProgramNumber assigns to its out
        // parameter, so invalid text still yields a number; IsValid tells the cases apart.
        ProgramNumberConverter.TryParseProgramNumber(this.Text, out val);
        return val;
    }

    public void SetValue(int value)
    {
        this.Text = ProgramNumberConverter.FormatProgramNumber(value);
    }

    public int SelectedBankNumber
    {
        get { return GetValue(); }
        set { SetValue(value); }
    }

    protected override void OnKillFocus()
    {
        // Writing back the parsed value reformats whatever was typed before focus leaves.
        SetValue(GetValue());
        base.OnKillFocus();
    }
}
