/*
 * Edits a ParameterBinding's target as either one value or a sequence of values in a multi-valued
 * text field. The constructor shows TargetSequence when it is set and TargetRangeMax otherwise.
 * OnOK writes a single entry back to TargetRangeMax and two or more entries to TargetSequence.
 */
using System.Linq;
using GuiKit;
using GuiKit.Forms;

internal sealed class TargetSequenceDialog : Dialog
{
    // Fields
    private ParameterBinding binding;
    private BindingPointTextField valueField;

    public TargetSequenceDialog(ParameterBinding binding)
    {
        this.binding = binding;
        base.Title = Localizer.Localize(StringTable2.cca(-1952100297));

        BindingPointTextField field = new BindingPointTextField();
        field.SetKind(this.binding.GetTargetKind());
        field.SetMultiValued(true);
        field.Width = 280.0;
        this.valueField = field;

        base.Content = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10.0),
            Spacing = 8.0,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize(StringTable2.cca(-1952100320))),
                this.valueField,
                new Label(string.Format(Localizer.Localize(StringTable2.cca(-1952100141)), BindingPointTextField.GetListSeparator())),
                new OKCancelButtons(Orientation.Horizontal)
            }
        };

        if (this.binding.TargetSequence == null)
        {
            this.valueField.SetValue(this.binding.TargetRangeMax);
        }
        else
        {
            this.valueField.SetValues(this.binding.TargetSequence.Select(x => (double)x).ToArray());
        }

        FloatRange range = this.binding.GetTargetRange();
        // The field gets bounds from the binding's target range only when IsZero reports false.
        // Otherwise it gets no minimum or maximum.
        if (!range.IsZero())
        {
            this.valueField.minimum = new double?((double)range.Min);
            this.valueField.maximum = new double?((double)range.Max);
        }
    }

    public override void OnOK()
    {
        // One entry, such as 5, sets TargetRangeMax to 5 and clears the sequence. Entries such as
        // 1, 3, 5 become a three-value sequence, and TargetRangeMax is left as it was.
        if (this.valueField.GetValues().Length < 2)
        {
            this.binding.TargetRangeMax = (float)this.valueField.GetValue();
            this.binding.TargetSequence = null;
        }
        else
        {
            this.binding.TargetSequence = this.valueField.GetValues().Select(x => (float)x).ToArray();
        }

        base.OnOK();
    }
}
