/*
 * Lets the user edit the minimum and maximum of a parameter binding's target range in two text
 * fields, and writes both back to the binding only when the dialog is confirmed.
 */
using GuiKit;
using GuiKit.Forms;

sealed class TargetRangeDialog : Dialog
{
	private ParameterBinding binding;
	private BindingPointTextField maxField;
	private BindingPointTextField minField;

	public TargetRangeDialog(ParameterBinding tx)
	{
		this.binding = tx;
		this.Title = Localizer.Localize(StringTable2.cca(-1952100247));

		// Both fields take the binding's target kind, then its current range end, so each opens
		// showing the value stored now.
		minField = new BindingPointTextField();
		minField.SetKind(this.binding.GetTargetKind());
		minField.SetValue(this.binding.TargetRangeMin);

		maxField = new BindingPointTextField();
		maxField.SetKind(this.binding.GetTargetKind());
		maxField.SetValue(this.binding.TargetRangeMax);

		this.Content = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(10),
			Spacing = 8,
			InitSubViews = new View[]
				{
					new GridLayout()
					{
						Columns=GridMetrics.Repeat(2,-2),
						ColumnSpacing=5,
						RowSpacing=5,
						Height=-2,
						InitSubViews=new View[]
						{
							new Label(Localizer.Localize(StringTable2.cca(-1952100326))),
							minField,

							new Label(Localizer.Localize(StringTable2.cca(-1952100348))),
							maxField,
						}
					},
					new OKCancelButtons(Orientation.Horizontal),
				}
		};


		var rangeHint = binding.GetTargetRange();
		// A hint of exactly 0 to 0 counts as no hint and leaves the fields' own limits alone; a
		// hint of 0 to 127 would bound both fields to 0..127.
		if (!rangeHint.IsZero())
		{
			maxField.minimum = rangeHint.Min;
			maxField.maximum = rangeHint.Max;
			minField.minimum = rangeHint.Min;
			minField.maximum = rangeHint.Max;
		}
	}

	public override void OnOK()
	{
		// Only OnOK writes to the binding, so closing the dialog any other way leaves the range
		// unchanged; each value is cast to float before it is stored.
		binding.TargetRangeMin = (float)minField.GetValue();
		binding.TargetRangeMax = (float)maxField.GetValue();

		base.OnOK();
	}


}
