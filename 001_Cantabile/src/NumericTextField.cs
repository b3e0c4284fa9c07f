/*
 * Spinner text field whose text is parsed and formatted through MidiPosition; spinner clicks and
 * losing focus rewrite the text in formatted form.
 */
using GuiKit.Foundation;
using GuiKit.Forms;

sealed class NumericTextField : TextField
{
	public NumericTextField()
	{
		Width = 120;
		HasSpinner = true;
	}

	public override void OnSpinnerClick(int delta)
	{
		var val = GetValue();
		var newVal = MidiPosition.AddClamped(val, delta);
		SetValue(newVal);
	}

	public bool IsValidNumber()
	{
		int x;
		return MidiPosition.TryParse(this.Text, out x);
	}

	public int GetValue()
	{
		int x;
		MidiPosition.TryParse(this.Text, out x);
		return x;
	}

	public void SetValue(int value)
	{
		this.Text = MidiPosition.FormatPosition(value);
	}

	protected override void OnKillFocus()
	{
		// Reformats typed text on leaving the field, replacing it with the formatted value.
		SetValue(GetValue());
		base.OnKillFocus();
	}
}
