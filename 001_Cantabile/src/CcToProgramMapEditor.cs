/*
 * Edits a filter item's source channel mask and target channel using two single-select channel
 * bars. BuildView creates the bars, LoadFromModel copies the item's values into them, and
 * SaveToModel writes them back. Both load and save use the bar fields, which are only set in
 * BuildView, so BuildView must run first. Each bar reports edits through the base class's
 * CommitChange.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class CcToProgramMapEditor : MappingEditorBase
{
    private HuiSwitchDecoderItem _item;
    private MidiChannelBar _channelBar;
    private MidiChannelBar _targetChannelBar;

    public CcToProgramMapEditor(MidiFilterItem item) : base(item)
    {
        // The item must be a HuiSwitchDecoderItem at runtime, or this cast throws
        // InvalidCastException.
        _item = (HuiSwitchDecoderItem)(object)item;
    }

    public override View BuildView()
    {
        var layout = new LinearLayout(Orientation.Vertical);
        layout.Spacing = 5;
        layout.InitSubViews = new View[] {
            new Label(Localizer.Localize("MidiChannel:")),
            _channelBar = new MidiChannelBar { Changed = CommitChange, MultiSelect = false },
            new Label(Localizer.Localize("SendToChannel:")),
            _targetChannelBar = new MidiChannelBar { Changed = CommitChange, MultiSelect = false },
            new Label(Localizer.Localize("PassThroughToWildcardHelpText:")),
            new Label(Localizer.Localize("DuplicateCCToWildcard:"))
        };
        return layout;
    }

    protected override void LoadFromModel()
    {
        _channelBar.ChannelMask = _item.ChannelMask;
        _targetChannelBar.Channel = _item.TargetChannel;
    }

    protected override void SaveToModel()
    {
        _item.ChannelMask = _channelBar.ChannelMask;
        _item.TargetChannel = _targetChannelBar.Channel;
    }
}
