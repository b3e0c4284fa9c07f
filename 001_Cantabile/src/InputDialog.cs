/*
 * Prompts for a number under a caller-supplied title. The prompt label and the error message both
 * reuse that title, and the numeric field starts at the value passed to the constructor. GetValue
 * reads the field's current number. OnOK keeps the dialog open with an error while the field holds
 * no valid number.
 */
using GuiKit;
using GuiKit.Forms;

sealed class InputDialog : Dialog
{
    public InputDialog(int area, string title)
    {
        this.Title = title;
        this.Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new View[]
            {
                new Label(string.Format(Localizer.Localize("Select a sequence from the {0}:"), this.Title)),
                this.numberField = new NumericTextField {
                    Width = 230,
                    MarginTop = -3,
                },
                new Label("(Note: tracks no required by sequences will not be loaded)"){ Width=-1},
                new OKCancelButtons(),
            }
        };
        numberField.SetValue(area);
    }

    NumericTextField numberField;

    public int GetValue()
    {
        return numberField.GetValue();
    }

    public override void OnOK()
    {
        // Returning before base.OnOK leaves the dialog open, so the user can correct the entry.
        if (!numberField.IsValidNumber())
        {
            MessageBox.Error(string.Format(Localizer.Localize("You must select a {0}."), Title.ToLower()));
            return;
        }

        base.OnOK();
    }
}
