/*
 * Mapping editor for a channel select filter: one labelled MidiChannelBar edits the filter's
 * SourceChannels mask, and every change to the bar calls CommitChange.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class MidiChannelBarView : MappingEditorBase
{
    ChannelSelectFilter _input;
    private MidiChannelBar _channelBar;

    public MidiChannelBarView(MidiFilterItem input)
        : base(input)
    {
        _input = (ChannelSelectFilter)input;
    }

    public override View BuildView()
    {
        return new LinearLayout(Orientation.Vertical)
        {
            Spacing = 5,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize("SourceChannels")),
                _channelBar = new MidiChannelBar()
                {
                    Changed = CommitChange,
                },
            }
        };
    }

    protected override void LoadFromModel()
    {
        // _channelBar exists only after BuildView has run, so loading the model before the view is
        // built would fail.
        _channelBar.ChannelMask = _input.SourceChannels;
    }

    protected override void SaveToModel()
    {
        _input.SourceChannels = _channelBar.ChannelMask;
    }
}
