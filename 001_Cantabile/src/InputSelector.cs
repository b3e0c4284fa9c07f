using GuiKit.Forms;

/// <summary>
/// Text field for a banked program number ("p", "bank.p" or "lmsb.hmsb.p"), shown and parsed
/// with the user's program number format. Blank text means -1 and is valid only when allowed.
/// </summary>
internal sealed class InputSelector : TextField
{
    readonly bool _allowBlank;

    public InputSelector(bool allowBlank)
    {
        _allowBlank = allowBlank;
    }

    // Shows the value; a negative value shows blank.
    public void DisplayValue(int value)
    {
        Text = ProgramNumberConverter.FormatProgramNumber(value);
    }

    // The entered value, or -1 when blank or invalid.
    public int ParseValue()
    {
        int value;
        return ProgramNumberConverter.TryParseProgramNumber(Text, out value) ? value : -1;
    }

    // Whether the text is a valid program number.
    public bool IsValid()
    {
        int value;
        if (!ProgramNumberConverter.TryParseProgramNumber(Text, out value))
            return false;
        return value >= 0 || _allowBlank;
    }
}
