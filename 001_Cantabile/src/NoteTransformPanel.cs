/*
 * Editor panel for a note filter that scales velocity: it builds controls for MIDI channels, a key
 * range, a velocity scale range and two options for notes outside the range, then copies values
 * between those controls and the filter item. Every control calls CommitChange when edited.
 * LoadFromModel fills the controls from the item, and SaveToModel reads them back into it.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class NoteTransformPanel : MappingEditorBase
{
	PitchedVelocityRampItem _proc;
	MidiChannelBar _channelBar;
	SpinnerTextField _keyRangeMin;
	SpinnerTextField _keyRangeMax;
	DoubleField _velocityRangeMin;
	DoubleField _velocityRangeMax;
	CheckBox _onlyAboveCheckBox;
	CheckBox _onlyBelowCheckBox;

	public NoteTransformPanel(MidiFilterItem proc) : 
		base(proc)
	{
		// The constructor casts, so the filter passed in must be a PitchedVelocityRampItem or
		// construction throws.
		_proc = (PitchedVelocityRampItem)proc;
	}

	public override View BuildView()
	{
		var layout = new LinearLayout(Orientation.Vertical) { Spacing = 5 };
		// The grid has four columns, so each row holds two label and field pairs: key minimum and
		// maximum first, then velocity minimum and maximum.
		layout.InitSubViews = new View[]
			{
				new Label(Localizer.Localize("MIDI channels")),
				_channelBar = new MidiChannelBar() { Changed = CommitChange },

				new GridLayout()
				{
					Columns = GridMetrics.Repeat(4, -2),
					ColumnSpacing = 10,
					RowSpacing = 5,
					InitSubViews = new View []
					{
						new Label(Localizer.Localize("Apply to notes between key:")),
						_keyRangeMin = new SpinnerTextField() { Width = 80, Changed = CommitChange },

						new Label(Localizer.Localize("and:")),
						_keyRangeMax = new SpinnerTextField() { Width = 80, Changed = CommitChange },

						new Label(Localizer.Localize("Scale velocity range from:")),
						_velocityRangeMin = new DoubleField() { Width = 80, MinValue=0, Changed = CommitChange },

						new Label(Localizer.Localize("to:")),
						_velocityRangeMax = new DoubleField() { Width = 80, DefaultValue=100, MinValue=0, Changed = CommitChange },
					}
				},
				new LinearLayout(Orientation.Horizontal)
				{
					InitSubViews =new View []
					{
						new Label(Localizer.Localize(StringTable2.cca(-1952094635))),
						_onlyBelowCheckBox = new CheckBox(Localizer.Localize("Only notes below")) {Click=CommitChange, MarginLeft=20},
						_onlyAboveCheckBox = new CheckBox(Localizer.Localize("Only scale notes above")) {Click=CommitChange },
					}
				}
			};
		return layout;
	}

	protected override void LoadFromModel()
	{
		_channelBar.ChannelMask = _proc.ChannelMask;
		_keyRangeMin.DisplayValue(_proc.KeyRangeMin);
		_keyRangeMax.DisplayValue(_proc.KeyRangeMax);
		// Velocity scale is stored as a fraction and shown as a percentage, so a stored 0.75
		// displays as 75.
		_velocityRangeMin.Value = _proc.VelocityScaleMin * 100;
		_velocityRangeMax.Value = _proc.VelocityScaleMax * 100;
		_onlyAboveCheckBox.Checked = _proc.AdjustNotesAbove;
		_onlyBelowCheckBox.Checked = _proc.AdjustNotesBelow;
	}

	protected override void SaveToModel()
	{
		_proc.ChannelMask = _channelBar.ChannelMask;
		_proc.KeyRangeMin = _keyRangeMin.ParseValue();
		_proc.KeyRangeMax = _keyRangeMax.ParseValue();
		// Dividing by 100 undoes the display scaling, so the maximum field's default of 100 is
		// saved as 1.0.
		_proc.VelocityScaleMin = _velocityRangeMin.Value / 100;
		_proc.VelocityScaleMax = _velocityRangeMax.Value / 100;
		_proc.AdjustNotesAbove = _onlyAboveCheckBox.Checked;
		_proc.AdjustNotesBelow = _onlyBelowCheckBox.Checked;
	}
}
