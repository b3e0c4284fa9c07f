using System;
using GuiKit.Forms;

/// <summary>
/// Text field with a spinner that can represent negative values
/// as the "default" text
/// </summary>
internal sealed class SpinnerTextField : TextField
{
    /// <summary>
    /// Field that edits note values with a spinner; when auto is enabled, negative values show as
    /// the default text.
    /// </summary>
    public SpinnerTextField()
    {
        Width = 80;
        HasSpinner = true;
        SpinnerFunction = new Func<string, int, string>(NoteNameFormatter.Spin);
    }


    // Return -1 for "Default" or empty text
    // if the default entry is enabled
    // else the parsed value
    public int ParseValue()
    {
        if (_IsNullable)
        {
            if (string.Compare(Text, Localizer.Localize(Resources.Strings.Choices.DefaultBufferSize), true) == 0 || string.IsNullOrWhiteSpace(Text))
                return -1;
        }

        // Text that does not parse falls back to 60 instead of raising an error.
        try
        {
            return NoteNameFormatter.Parse(Text);
        }
        catch
        {
            // The input wasn't valid
            return 60;
        }
    }


    // Set the value to display
    // - negative values show the "default"
    // text if the default entry is enabled
    public void DisplayValue(int latency)
    {
        // Negative values show the default text only when auto is enabled; otherwise they are
        // passed to the note formatter.
        if (_IsNullable && latency<0)
            Text = Localizer.Localize(Resources.Strings.Choices.DefaultBufferSize);
        else
            Text = NoteNameFormatter.Format(latency);
    }

    public bool IsAutoEnabled()
    {
        return _IsNullable;
    }

    public void SetAutoEnabled(bool value)
    {
        _IsNullable = value;
        // The spinner function is swapped so spinning can step onto the default entry only when
        // auto is enabled.
        if (value)
            SpinnerFunction = new Func<string, int, string>(NoteNameFormatter.SpinWithDefault);
        else
            SpinnerFunction = new Func<string, int, string>(NoteNameFormatter.Spin);
    }


    bool _IsNullable;

    protected override void OnKillFocus()
    {
        // Force display of text to canonical format
        DisplayValue(ParseValue());
        base.OnKillFocus();
    }
}
