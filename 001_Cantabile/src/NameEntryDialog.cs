/*
 * Asks the user for a value in a parsing text field, with an extra button that fills the field
 * from the audio engine's binding template. OK is accepted only once the text parses.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class NameEntryDialog : Dialog
{
    private ParsingTextField _valueField;

    public NameEntryDialog(ParsedValue value)
    {
        Title = Localizer.Localize(StringTable2.Get(-1952090191));

        var buttons = new OKCancelButtons(GuiKit.Orientation.Horizontal);
        // The generate button goes first and an empty label second, both ahead of the OK and
        // Cancel buttons.
        buttons.SubViews.Insert(0, new GuiKit.Forms.Button(StringTable2.Get(-1952091050)) { Click = OnGenerate });
        buttons.SubViews.Insert(1, new GuiKit.Forms.Label(string.Empty) { Width = -1 });

        _valueField = new ParsingTextField() { Width = 300, MarginTop = -3 };
        _valueField.WriteValue(value);

        var layout = new LinearLayout(GuiKit.Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
        };
        layout.InitSubViews = new GuiKit.Forms.View[]
        {
            new GuiKit.Forms.Label(Localizer.Localize(StringTable2.Get(-1952091013))),
            _valueField,
            new GuiKit.Forms.Label(StringTable2.Get(-1952091108)) { Width = -1 },
            buttons,
        };

        Content = layout;
    }

    private void OnGenerate()
    {
        _valueField.Text = HostController.GetInstance().GetAudioEngine().GetBindingTemplate().Resolve(StringTable2.Get(-1952090937), null);
    }

    public override void OnOK()
    {
        // On a parse failure an error box is shown and focus returns to the field. Skipping
        // base.OnOK keeps the dialog open.
        if (!_valueField.TryReadValue())
        {
            GuiKit.MessageBox.Error(StringTable2.Get(-1952090904));
            _valueField.TakeFocus();
            return;
        }

        base.OnOK();
    }

    /// <summary>
    /// Reads the field again, so call it only after OK has succeeded.
    /// </summary>
    public ParsedValue GetEnteredValue()
    {
        return _valueField.ReadValue();
    }
}
