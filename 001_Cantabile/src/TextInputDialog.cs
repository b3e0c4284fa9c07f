/*
 * Modal dialog that asks for a measure as text, seeded with an initial value; OK counts as
 * accepted only when the text was edited.
 */
using GuiKit;
using GuiKit.Forms;

sealed class TextInputDialog : Dialog
{
    public TextInputDialog(string initial)
    {
        Title = Localizer.Localize("Goto Measure...");

        var c = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[] {
                new Label(Localizer.Localize("Measure:")),
                TextBox = new TextField() { Text = initial, Width=300, MarginTop=-3 },
                new OKCancelButtons(Orientation.Horizontal)
            }
        };
        Content = c;
        // Saved for OnOK's comparison; GetText returns the field's current text however the dialog
        // closed.
        _OriginalValue = initial;
    }

    public string GetText()
    {
        return TextBox.Text;
    }

    // Unchanged text closes the dialog without accepting it.
    public override void OnOK()
    {
        if (TextBox.Text == _OriginalValue)
        {
            EndModal(false);
            return;
        }

        base.OnOK();
    }

    TextField TextBox;
    string _OriginalValue;
}
