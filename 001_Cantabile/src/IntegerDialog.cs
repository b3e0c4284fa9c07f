/*
 * Shows a dialog with a label and an integer field that starts at the given value and cannot go
 * below zero. Callers read the edited number back through GetValue after the dialog closes.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class IntegerDialog : Dialog
{
    private IntegerField valueField;

    public IntegerDialog(int value)
    {
        Title = Localizer.Localize(StringTable2.cca(-1952097781));

        Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize(StringTable2.cca(-1952097734))),
                valueField = new IntegerField
                {
                    Value = value,
                    Width = 200,
                    MarginTop = -3,
                    MinValue = 0,
                },
                new OKCancelButtons(Orientation.Horizontal),
            },
        };
    }

    /// <summary>
    /// Reads straight from the field, so it returns whatever was typed even if the dialog was
    /// cancelled. Nothing here tells OK apart from cancel.
    /// </summary>
    public int GetValue()
    {
        return valueField.Value;
    }
}
