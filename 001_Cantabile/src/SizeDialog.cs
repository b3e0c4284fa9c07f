/*
 * Modal dialog with two integer drop-downs and OK/Cancel buttons that edits a TimeSignature2.
 * SetValue loads its Numerator and Denominator into the boxes, OK builds a new value from the
 * selections, and GetValue returns it.
 */
using System;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

public sealed class SizeDialog : Dialog
{
	public SizeDialog()
	{
		Title = Localizer.Localize("Audio Block Size");

		Content = new LinearLayout(Orientation.Vertical)
		{
			Padding = new EdgeInsets(10),
			Spacing = 10,
			InitSubViews = new View[]{
				new LinearLayout(Orientation.Horizontal)
				{
					// Block choices come from Enumerable.Range(2, 11), the integers 2 through 12,
					// and buffer choices from the listed powers of two; both boxes start at 4.
					Spacing = 5,
					InitSubViews = new View[] {
						new Label("Block Size: "),
						block=new ComboBox<int>
						{
							Width=60,
							LoadItems = Enumerable.Range(2,11),
							SelectedItem=4
						},
						new Label("Min Buffers: "),
						buffers=new ComboBox<int>
						{
							Width = 60,
							LoadItems = new int[] { 1, 2, 4, 8, 16, 32 },
							SelectedItem = 4,
						},
					}
				},
				new OKCancelButtons(Orientation.Horizontal){}
			}
		};
	}

	public TimeSignature2 GetValue()
	{
		return _value;
	}

	/// <summary>
	/// Both boxes are assigned inside the constructor's object initializers, so they exist before
	/// SetValue or OnOK can run.
	/// </summary>
	ComboBox<int> block, buffers;
	TimeSignature2 _value;

	public void SetValue(TimeSignature2 v)
	{
		_value = v;
		// Values are passed unchanged to the boxes, even when they are not among the loaded items.
		block.SelectedItem = _value.Numerator;
		buffers.SelectedItem = _value.Denominator;
	}

	public override void OnOK()
	{
		// A fresh value is built only on OK; without it, GetValue returns whatever SetValue last
		// stored.
		_value = new TimeSignature2(block.SelectedItem, buffers.SelectedItem);
		base.OnOK();
	}
}
