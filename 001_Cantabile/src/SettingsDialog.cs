/*
 * Edits a LoopRange through two parsing text fields, one for the start and one for the end, each
 * filled from the given range. Focus callbacks remember which field was focused last, so the extra
 * button can replace that field's text with a resolved binding-template value. OnOK checks both
 * fields in order before it lets the dialog close. GetSettings then builds a new range from the
 * parsed values.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class SettingsDialog : Dialog
{
    /// <summary>
    /// Stays null until either field takes focus, so the insert button does nothing before then.
    /// </summary>
    private ParsingTextField focusedField;
    private ParsingTextField startField;
    private ParsingTextField endField;

    public SettingsDialog(LoopRange range)
    {
        Title = Localizer.Localize(StringTable2.cca(-1952090191));

        var buttons = new OKCancelButtons(Orientation.Horizontal);
        buttons.SubViews.Insert(0, new Button(Localizer.Localize(StringTable2.cca(-1952091050))) { Click = InsertCurrentValue });
        // Goes in at index 1, after the insert button and ahead of the OK and Cancel buttons
        // already in the row.
        buttons.SubViews.Insert(1, new Label(string.Empty) { Width = -1 });

        var layout = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
        };

        var startLabel = new Label(Localizer.Localize(StringTable2.cca(-1952090951)));

        startField = new ParsingTextField { Width = 300, MarginTop = -3 };
        startField.WriteValue(range.Start);
        startField.TookFocus = OnStartFocused;

        var endLabel = new Label(Localizer.Localize(StringTable2.cca(-1952090792)));

        endField = new ParsingTextField { Width = 300, MarginTop = -3 };
        endField.WriteValue(range.End);
        endField.TookFocus = OnEndFocused;

        layout.InitSubViews = new View[]
        {
            startLabel,
            startField,
            endLabel,
            endField,
            new Label(Localizer.Localize(StringTable2.cca(-1952091108))) { Width = -1 },
            buttons,
        };

        Content = layout;
    }

    private void InsertCurrentValue()
    {
        if (focusedField != null)
        {
            focusedField.Text = HostController.GetInstance().GetAudioEngine().GetBindingTemplate().Resolve(StringTable2.cca(-1952090937), null);
        }
    }

    public override void OnOK()
    {
        // Start is checked before end. If a field fails to parse, the error is shown, focus moves
        // to that field and base.OnOK is skipped, so the dialog stays open.
        if (!startField.TryReadValue())
        {
            MessageBox.Error(Localizer.Localize(StringTable2.cca(-1952090904)));
            startField.TakeFocus();
            return;
        }

        if (!endField.TryReadValue())
        {
            MessageBox.Error(Localizer.Localize(StringTable2.cca(-1952090904)));
            endField.TakeFocus();
            return;
        }

        base.OnOK();
    }

    /// <summary>
    /// Parses both fields again and relies on OnOK having already confirmed that each one reads.
    /// </summary>
    public LoopRange GetSettings()
    {
        return new LoopRange
        {
            Start = startField.ReadValue(),
            End = endField.ReadValue(),
        };
    }

    private void OnStartFocused()
    {
        focusedField = startField;
    }

    private void OnEndFocused()
    {
        focusedField = endField;
    }
}
