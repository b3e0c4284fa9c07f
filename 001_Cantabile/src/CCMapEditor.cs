/*
 * Builds and runs the edit form for a ControllerMapFilter. BuildView creates the controls and
 * wires each change to CommitChange. LoadFromModel copies the filter's fields into the controls,
 * and SaveToModel copies them back field by field. Choosing a source or target kind first retunes
 * that row's controller box and range fields, then commits. ApplyMidiMessage keeps incoming MIDI
 * from reaching the target fields.
 */
using System.Collections.Generic;
using Cantabile;
using Cantabile.Core;
using GuiKit;
using GuiKit.Forms;


public sealed class CCMapEditor : MappingEditorBase
{
	private ControllerMapFilter _content;
	private MidiChannelBar _channelMask;
	private ControllerKindList sourceKindSelect;
	private ControllerNumberBox sourceController;
	private RangeSpinnerField sourceMin;
	private RangeSpinnerField sourceMax;
	private ControllerKindList targetKindSelect;
	private ControllerNumberBox targetController;
	private RangeSpinnerField targetMin;
	private RangeSpinnerField targetMax;
	private IndexComboBox _newChannel;
	private CheckBox _duplicate;
	private ComboBox<OutOfRangeMode> _outOfRangeMode;

	public CCMapEditor(MidiFilterItem e) : base(e)
	{
		// Throws InvalidCastException unless the item is a ControllerMapFilter.
		_content = (ControllerMapFilter)e;
	}

	public override View BuildView()
	{
		var layout = new LinearLayout(Orientation.Vertical);
		layout.Spacing = 5;
		// The target controller box is created before the layout and then placed as a plain entry
		// in the grid, unlike the source box, which is created inline.
		targetController = new ControllerNumberBox() { Changed=CommitChange };
		targetController.SetShowsFirstSpecialText(true);
		// Entries fill the five-column grid in order: a header row, then the source row, then the
		// target row. Adding or removing an entry shifts every cell after it.
		layout.InitSubViews = new View[] {
			new Label(Localizer.Localize("CantabileApp.ChannelRemap.Channels")),
			_channelMask = new MidiChannelBar() { Changed = CommitChange },
			new GridLayout
			{
				Columns=GridMetrics.Repeat(5, -2d),
				ColumnSpacing=10,
				RowSpacing=5,
				InitSubViews = new View[] {
					new Label(string.Empty),
					new Label(Localizer.Localize("CantabileApp.ChannelRemap.Kind")),
					new Label(Localizer.Localize("CantabileApp.ChannelRemap.Controller")),
					new Label(Localizer.Localize("CantabileApp.ChannelRemap.Value")),
					new Label(string.Empty),

					new Label(Localizer.Localize("CantabileApp.ChannelRemap.ReMap")),
					sourceKindSelect = new ControllerKindList() { SelectionChanged=delegate() { 
						// This delegate uses sourceController, sourceMin and sourceMax, which are
						// assigned later in the same initializer. That works because the delegate
						// runs only when the selection changes, after the view is built.
						sourceController.SetControllerKind(sourceKindSelect.SelectedItem);
						sourceMin.SetRangeForKind(sourceKindSelect.SelectedItem);
						sourceMax.SetRangeForKind(sourceKindSelect.SelectedItem);
						// The commit comes after the fields have been retuned, so it saves values
						// under the new kind's settings.
						CommitChange();
					}},
					sourceController = new ControllerNumberBox() { Changed=CommitChange },
					sourceMin = new RangeSpinnerField() { Changed=CommitChange },
					sourceMax = new RangeSpinnerField() { Changed=CommitChange },

					new Label(Localizer.Localize("CantabileApp.ChannelRemap.Kind")),
					targetKindSelect = new ControllerKindList() { SelectionChanged=delegate() { 
						targetController.SetControllerKind(targetKindSelect.SelectedItem);
						targetMin.SetRangeForKind(targetKindSelect.SelectedItem);
						targetMax.SetRangeForKind(targetKindSelect.SelectedItem);
						CommitChange();
					}},
					targetController,
					targetMin = new RangeSpinnerField() { Changed=CommitChange },
					targetMax = new RangeSpinnerField() { Changed=CommitChange },
				}
			},
			new LinearLayout(Orientation.Horizontal)
			{
				Height=-2,
				Spacing=10,
				InitSubViews= new View[] {
					new Label(Localizer.Localize("CantabileApp.ChannelRemap.NewChannel")),
					_newChannel = new IndexComboBox() { SelectionChanged=CommitChange },
					_duplicate = new CheckBox(Localizer.Localize("CantabileApp.ChannelRemap.Duplicate")) { Click = CommitChange },
					new Label(Localizer.Localize("CantabileApp.ChannelRemap.OutOfRange")),
					_outOfRangeMode = new OutOfRangeModeComboBox() { SelectionChanged=CommitChange },
				}
			}
		};
		return layout;
	}

	protected override void LoadFromModel()
	{
		// Each controller box and range field is given its kind before its value is displayed, so
		// the value is shown under that kind's settings.
		_channelMask.ChannelMask = _content.ChannelMask;
		sourceKindSelect.SelectedItem = _content.SourceControllerKind;
		sourceController.SetControllerKind(_content.SourceControllerKind);
		sourceController.DisplayValue(_content.SourceController);
		sourceMin.SetRangeForKind(_content.SourceControllerKind);
		sourceMin.DisplayValue(_content.SourceValueMin);
		sourceMax.SetRangeForKind(_content.SourceControllerKind);
		sourceMax.DisplayValue(_content.SourceValueMax);
		targetKindSelect.SelectedItem = _content.TargetControllerKind;
		targetController.SetControllerKind(_content.TargetControllerKind);
		targetController.DisplayValue(_content.TargetController);
		targetMin.SetRangeForKind(_content.TargetControllerKind);
		targetMin.DisplayValue(_content.TargetValueMin);
		targetMax.SetRangeForKind(_content.TargetControllerKind);
		targetMax.DisplayValue(_content.TargetValueMax);
		_newChannel.SelectedItem = _content.NewChannel;
		_duplicate.Checked = _content.Duplicate;
		_outOfRangeMode.SelectedItem = _content.OutOfRangeMode;
	}

	/// <summary>
	/// Writes back the same fields that LoadFromModel reads, using whatever ParseValue returns for
	/// the numeric boxes.
	/// </summary>
	protected override void SaveToModel()
	{
		_content.ChannelMask = _channelMask.ChannelMask;
		_content.SourceControllerKind = sourceKindSelect.SelectedItem;
		_content.SourceController = sourceController.ParseValue();
		_content.SourceValueMin = sourceMin.ParseValue();
		_content.SourceValueMax = sourceMax.ParseValue();
		_content.TargetControllerKind = targetKindSelect.SelectedItem;
		_content.TargetController = targetController.ParseValue();
		_content.TargetValueMin = targetMin.ParseValue();
		_content.TargetValueMax = targetMax.ParseValue();
		_content.NewChannel = _newChannel.SelectedItem;
		_content.Duplicate = _duplicate.Checked;
		_content.OutOfRangeMode = _outOfRangeMode.SelectedItem;
	}

	/// <summary>
	/// Changes from the target controller and target range fields stop here and never reach
	/// base.ApplyMidiMessage. Every other control passes its message on.
	/// </summary>
	public override void ApplyMidiMessage(View control, MidiMessage message)
	{
		if (control==targetController || control==targetMax || control == targetMin)
			return;
		base.ApplyMidiMessage(control, message);
	}

	/// <summary>
	/// Offers a fixed list of controller kinds with None last. OnFormatItem takes each label from
	/// ControllerMapFilter.GetControllerKindName.
	/// </summary>
	public sealed class ControllerKindList : ComboBox<ControllerKind>
	{
		public ControllerKindList()
		{
			Items.AddRange(new ControllerKind[] {
				ControllerKind.CCCoarse,
				ControllerKind.CCFine,
				ControllerKind.NRPNCoarse,
				ControllerKind.NRPNFine,
				ControllerKind.RPNCoarse,
				ControllerKind.RPNFine,
				ControllerKind.ChannelPressure,
				ControllerKind.PitchBend,
				ControllerKind.ProgramNumber,
				ControllerKind.SongSelect,
				ControllerKind.None,
			});
		}

		public override string OnFormatItem(ControllerKind kind)
		{
			return ControllerMapFilter.GetControllerKindName(kind);
		}
	}
}
