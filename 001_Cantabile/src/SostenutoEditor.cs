/*
 * Edit form for a SostenutoFilter with a single multi-select channel bar. LoadFromModel copies the
 * filter's mask into the bar, SaveToModel copies it back, and every change in the bar calls
 * CommitChange.
 */
using Cantabile.Core;
using GuiKit;
using GuiKit.Forms;


public sealed class SostenutoEditor : MappingEditorBase
{
	private SostenutoFilter _content;
	private MidiChannelBar _channelMask;

	public SostenutoEditor(MidiFilterItem e) : base(e)
	{
		// Throws InvalidCastException unless the item is a SostenutoFilter.
		_content = (SostenutoFilter)e;
	}

	public override View BuildView()
	{
		var layout = new LinearLayout(Orientation.Vertical);
		layout.Spacing = 5;
		layout.InitSubViews = new View[] {
			new Label(Localizer.Localize("CantabileApp.Sostenuto.Channels")),
			_channelMask = new MidiChannelBar() { Changed = CommitChange, MultiSelect = true },
		};
		return layout;
	}

	protected override void LoadFromModel()
	{
		_channelMask.ChannelMask = _content.ChannelMask;
	}

	protected override void SaveToModel()
	{
		_content.ChannelMask = _channelMask.ChannelMask;
	}

	public override void ApplyMidiMessage(View control, MidiMessage message)
	{
		// Adds nothing to the base behaviour; every control's message is passed on.
		base.ApplyMidiMessage(control, message);
	}
}
