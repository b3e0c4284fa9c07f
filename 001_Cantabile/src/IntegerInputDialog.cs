/*
 * Modal prompt for a whole number from 0 to 16383, seeded with a starting value; callers read the
 * result through GetValue once the dialog is confirmed.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class IntegerInputDialog : Dialog
{
	// Fields

	private IntegerField valueField;

	// Methods

	public IntegerInputDialog(int value)
	{
		Title = StringTable2.cca(-1952098328);
		Label label = new Label(Localizer.Localize(StringTable2.cca(-1952098411)));
		valueField = new IntegerField
		{
			Value = value
		};
		valueField.Width = 230;
		valueField.MarginTop = -3;
		valueField.MinValue = 0;
		valueField.MaxValue = 16383;
		LinearLayout linearLayout = new LinearLayout(Orientation.OrientationVertical);
		linearLayout.Padding = new EdgeInsets(10);
		linearLayout.Spacing = 8;
		linearLayout.InitSubViews = new View[]
		{
			label,
			valueField,
			new OKCancelButtons(Orientation.OrientationHorizontal)
		};
		Content = linearLayout;
	}

	public int GetValue()
	{
		return valueField.Value;
	}

	/// <summary>
	/// An invalid entry shows an error and skips base.OnOK, so the dialog stays open for
	/// correction.
	/// </summary>
	public override void OnOK()
	{
		if (!valueField.IsValid)
		{
			MessageBox.Error(Localizer.Localize(StringTable2.cca(-1952098391)));
			return;
		}

		base.OnOK();
	}
}
