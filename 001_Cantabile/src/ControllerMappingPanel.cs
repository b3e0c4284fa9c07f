/*
 * Editor panel for a ParameterAutomationFilter that maps a MIDI controller's value range, on
 * chosen channels, to a parameter range. BuildView creates the controls and wires each change to
 * CommitChange. LoadFromModel copies filter values into the controls and SaveToModel copies them
 * back, so both need BuildView to have run first. A control change from the selected controller,
 * received while a source range field is targeted, fills that field.
 */
using System.Collections.Generic;
using System.Linq;
using GuiKit.Forms;

public sealed class ControllerMappingPanel : MappingEditorBase
{
	ParameterAutomationFilter _filter;
	MidiChannelBar _channelBar;
	ControllerNumberBox _controllerBox;
	RangeSpinnerField _sourceMin;
	RangeSpinnerField _sourceMax;
	ComboBox<int> _param;
	DoubleField _paramMin;
	DoubleField _paramMax;

	public ControllerMappingPanel(MidiFilterItem item) : base(item)
	{
		_filter = (ParameterAutomationFilter)item;
	}

	public override View BuildView()
	{
		// The owner's routing supplies the parameter entries and their labels. When it is null,
		// the whole form is shown disabled.
		var labelSource = _filter.GetOwner().GetRouting();

		_channelBar = new MidiChannelBar() { Changed = CommitChange };

		_controllerBox = new ControllerNumberBox();
		_controllerBox.SetAllowNone(false);
		_controllerBox.Changed = CommitChange;

		_sourceMin = new RangeSpinnerField() { Width = 55, Changed = CommitChange };
		_sourceMax = new RangeSpinnerField() { Width = 55, Changed = CommitChange };

		_param = new ComboBox<int>();
		_param.SelectionChanged = CommitChange;
		// The combo items are parameter indices, and each is shown as its label text from the
		// routing.
		_param.FormatItem = index => labelSource.GetText(index);

		// The parameter range is a 0 to 1 value, stepped by 0.01.
		_paramMin = new DoubleField() { Width = 55, Changed = CommitChange, Step = 0.01, MinValue = 0.0, MaxValue = 1.0 };
		_paramMax = new DoubleField() { Width = 55, Changed = CommitChange, Step = 0.01, MinValue = 0.0, MaxValue = 1.0 };

		var layout = new LinearLayout(GuiKit.Orientation.Vertical)
		{
			Spacing = 5,
			InitSubViews = new View[]
			{
				new Label(Localizer.Localize(StringTable2.Get(-1952097088))),
				_channelBar,
				new GridLayout()
				{
					Columns = GuiKit.GridMetrics.Repeat(6, -2),
					ColumnSpacing = 5,
					RowSpacing = 5,
					InitSubViews = new View[]
					{
						new Label(Localizer.Localize(StringTable2.Get(-1952096977))),
						_controllerBox,
						new Label(Localizer.Localize(StringTable2.Get(-1952095618))),
						_sourceMin,
						new Label(Localizer.Localize(StringTable2.Get(-1952095771))),
						_sourceMax,
						new Label(Localizer.Localize(StringTable2.Get(-1952095844))),
						_param,
						new Label(Localizer.Localize(StringTable2.Get(-1952095618))),
						_paramMin,
						new Label(Localizer.Localize(StringTable2.Get(-1952095865))),
						_paramMax,
					},
				},
			},
		};

		if (labelSource == null)
		{
			// With no routing there are no parameters to choose from, so every Control in the
			// layout is disabled.
			EnumerableExtensions2.ForEach(layout.AllSubViews(false, false).OfType<Control>(), control => control.Enabled = false);
		}
		else
		{
			_param.Items.AddRange(labelSource.EnumerateEntries().Select(x => x.Key));
		}

		return layout;
	}

	protected override void LoadFromModel()
	{
		_channelBar.ChannelMask = _filter.ChannelMask;
		_controllerBox.SetController(_filter.SourceController);
		_sourceMin.DisplayValue(_filter.SourceMin);
		_sourceMax.DisplayValue(_filter.SourceMax);
		_param.SelectedItem = _filter.Param;
		_paramMin.Value = _filter.ParamMin;
		_paramMax.Value = _filter.ParamMax;
	}

	protected override void SaveToModel()
	{
		_filter.ChannelMask = _channelBar.ChannelMask;
		_filter.SourceController = _controllerBox.GetController();
		_filter.SourceMin = _sourceMin.ParseValue();
		_filter.SourceMax = _sourceMax.ParseValue();
		_filter.Param = _param.SelectedItem;
		// The double field values are narrowed to float for the filter.
		_filter.ParamMin = (float)_paramMin.Value;
		_filter.ParamMax = (float)_paramMax.Value;
	}

	public override void ApplyMidiMessage(View view, MidiMessage message)
	{
		if (view == _sourceMin || view == _sourceMax)
		{
			// Only a control change on the controller currently in the controller box is taken.
			// Its value is shown in the given field, and OnChanged is raised so the field reports
			// the change as if it had been edited.
			if (message.IsControlChange() && message.GetControlChangeChecked() == _controllerBox.GetController())
			{
				var field = (RangeSpinnerField)view;
				field.DisplayValue(message.GetControlChangeValue());
				field.OnChanged();
			}
		}
		// The base class still receives every message, including ones handled above.
		base.ApplyMidiMessage(view, message);
	}
}
