/*
 * Editor panel for a program-change filter item, with controls for MIDI channels, three controller
 * numbers, a channel for unmatched program changes and an option to duplicate the original
 * message. LoadFromModel copies the item's values into the controls, SaveToModel copies them back,
 * and each control calls CommitChange when edited.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class ProgramChangePanel : MappingEditorBase
{
	ProgramCcFilterItem _proc;

	MidiChannelBar _midiChannels;
	ControllerNumberBox _selectProgramMSB;
	ControllerNumberBox _selectNextCC;
	ControllerNumberBox _selectPreviousCC;
	IndexComboBox _newChannel;
	CheckBox _duplicateCheckBox;

	public ProgramChangePanel(MidiFilterItem proc) : 
		base(proc)
	{
		// The cast requires a ProgramCcFilterItem, and any other filter type throws here.
		_proc = (ProgramCcFilterItem)proc;
	}

	public override View BuildView()
	{
		var layout = new LinearLayout(Orientation.Vertical) { Spacing = 5 };
		// In the four-column grid, two empty labels fill out the first row so that the next and
		// previous controller boxes start a new row; the channel combo spans two columns.
		layout.InitSubViews = new View[] 
			{
				new Label(Localizer.Localize("MIDI channels")),
				_midiChannels = new MidiChannelBar() {Changed = CommitChange},

				new GridLayout()
				{
					Columns = GridMetrics.Repeat(4, -2),
					ColumnSpacing = 10,
					RowSpacing=5,
					InitSubViews = new View []
					{
						new Label(Localizer.Localize("CC# for Program Select MSB:")),
						_selectProgramMSB = CreateControllerNumberBox(),

						new Label(string.Empty),
						new Label(string.Empty),

						new Label(Localizer.Localize("CC# for Select Next Program:")),
						_selectNextCC = CreateControllerNumberBox(),
						new Label(Localizer.Localize("CC# for Select Previous Program:")),
						_selectPreviousCC = CreateControllerNumberBox(),

						new Label(Localizer.Localize("New channel for 'unmatched' program changes:")),
						_newChannel = new IndexComboBox() {SelectionChanged=CommitChange, ColumnSpan=2},
					}
				},
				_duplicateCheckBox = new CheckBox(Localizer.Localize("Duplicate original program change message")) {Click=CommitChange},
			};
		return layout;
	}

	/// <summary>
	/// Shared setup for the three controller boxes: each one shows its second special text and
	/// commits on every change.
	/// </summary>
	ControllerNumberBox CreateControllerNumberBox()
	{
		var box = new ControllerNumberBox();
		box.SetShowsSecondSpecialText(true);
		box.Changed = CommitChange;
		return box;
	}

	protected override void LoadFromModel()
	{
		_midiChannels.ChannelMask = _proc.ChannelMask;
		_selectProgramMSB.DisplayValue(_proc.SelectProgramCC);
		_selectNextCC.DisplayValue(_proc.NextProgramCC);
		_selectPreviousCC.DisplayValue(_proc.PreviousProgramCC);
		_duplicateCheckBox.Checked = _proc.Duplicate;
		_newChannel.SelectedItem = _proc.NewChannel;
	}

	protected override void SaveToModel()
	{
		_proc.ChannelMask = _midiChannels.ChannelMask;
		_proc.SelectProgramCC = _selectProgramMSB.ParseValue();
		_proc.NextProgramCC = _selectNextCC.ParseValue();
		_proc.PreviousProgramCC = _selectPreviousCC.ParseValue();
		_proc.Duplicate = _duplicateCheckBox.Checked;
		_proc.NewChannel = _newChannel.SelectedItem;
	}

	/// <summary>
	/// Adds nothing to the base handling of an incoming MIDI message.
	/// </summary>
	public override void ApplyMidiMessage(View viewTree, MidiMessage context)
	{
		base.ApplyMidiMessage(viewTree, context);
	}
}
