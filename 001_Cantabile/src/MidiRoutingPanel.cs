/// <summary>
/// Editor panel for a channel-map filter that shows two MIDI channel bars, source and target, bound
/// to the filter's channel masks. LoadFromModel and SaveToModel copy the masks in each direction,
/// and either bar's Changed event commits an edit. MIDI messages arriving from the target bar are
/// dropped instead of being passed to the base handling. The constructor's cast requires the filter
/// item to be a ChannelMapFilterItem.
/// </summary>
public sealed class MidiRoutingPanel : MappingEditorBase
{
    public MidiRoutingPanel(MidiFilterItem target)
        : base(target)
    {
        _t = (ChannelMapFilterItem)target;
    }

    ChannelMapFilterItem _t;

    public override GuiKit.Forms.View BuildView()
    {
        return new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical)
        {
            Spacing = 5,
            InitSubViews = new GuiKit.Forms.View[]
            {
                new GuiKit.Forms.Label(Localizer.Localize(Strings.Global.SourceMidiChannels)),
                _source = new GuiKit.Forms.MidiChannelBar() { Changed = CommitChange },
                new GuiKit.Forms.Label(Localizer.Localize(Strings.Global.TargetMidiChannels)),
                _target = new GuiKit.Forms.MidiChannelBar() { Changed = CommitChange },
            }
        };
    }

    GuiKit.Forms.MidiChannelBar _source;
    GuiKit.Forms.MidiChannelBar _target;

    protected override void LoadFromModel()
    {
        _source.ChannelMask = _t.SourceChannels;
        _target.ChannelMask = _t.TargetChannels;
    }

    protected override void SaveToModel()
    {
        _t.SourceChannels = _source.ChannelMask;
        _t.TargetChannels = _target.ChannelMask;
    }

    public override void ApplyMidiMessage(GuiKit.Forms.View sender, MidiMessage args)
    {
        if (object.ReferenceEquals(sender, _target))
            return;

        base.ApplyMidiMessage(sender, args);
    }
}
