namespace GuiKit.Forms
{
	/// <summary>
	/// A native radio button. In a ViewGroup with RadioGroup set, clicking one unchecks the
	/// group's other radio buttons.
	/// </summary>
	public class RadioButton : CheckableButton
	{
		const uint BS_RADIOBUTTON = 0x0004;

		public RadioButton(string text) : base(text, BS_RADIOBUTTON)
		{
		}

		public override void OnClick()
		{
			var group = Parent as ViewGroup;
			if (group != null && group.RadioGroup)
				group.SelectRadio(this);
			else
				Checked = true;
			base.OnClick();
		}
	}
}
