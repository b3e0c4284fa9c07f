/*
 * Editor view for a StickyNoteFilterItem. BuildView creates a channel bar, a mono check box and a
 * release-note field, and stores each in a field. LoadFromModel and SaveToModel copy the three
 * values between the model and those controls, so BuildView must run first. Each control reports
 * edits through CommitChange.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class StickyNoteEditor : MappingEditorBase
{
    public StickyNoteEditor(MidiFilterItem modelToClone) : base(modelToClone)
    {
        // Throws InvalidCastException for any other filter item type.
        _model = (StickyNoteFilterItem)modelToClone;
    }

    private StickyNoteFilterItem _model;
    /// <summary>
    /// The release-note field is the only spinner in this view with HasSpinner turned on
    /// explicitly.
    /// </summary>
    public override GuiKit.Forms.View BuildView()
    {
        return new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical)
        {
            Spacing = 5,
            InitSubViews = new GuiKit.Forms.View[]
            {
                new GuiKit.Forms.Label(Localizer.Localize(StringTable2.cca(-1952094587)))
                /* 1 */,
                _midiChannelBar = new GuiKit.Forms.MidiChannelBar() { Changed = CommitChange }
                /* 2 */,
                _monoCheckBox = new GuiKit.Forms.CheckBox(Localizer.Localize(StringTable2.cca(-1952094543))) { Click = CommitChange }
                /* 3 */,
                new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
                {
                    Spacing = 5,
                    InitSubViews = new GuiKit.Forms.View[]
                    {
                        new GuiKit.Forms.Label(Localizer.Localize(StringTable2.cca(-1952094557)))
                        /* 1 */,
                        _releaseNoteHost = new SpinnerTextField() { HasSpinner = true, Changed = CommitChange }
                    }
                }
            }
        };
    }

    private GuiKit.Forms.MidiChannelBar _midiChannelBar;
    private GuiKit.Forms.CheckBox _monoCheckBox;
    private SpinnerTextField _releaseNoteHost;
    /// <summary>
    /// Copies channel mask, mono flag and release note into the controls, in the same pairing
    /// SaveToModel reads back.
    /// </summary>
    protected override void LoadFromModel()
    {
        _midiChannelBar.ChannelMask = _model.ChannelMask;
        _monoCheckBox.Checked = _model.Monophonic;
        _releaseNoteHost.DisplayValue(_model.ReleaseNote);
    }

    protected override void SaveToModel()
    {
        _model.ChannelMask = _midiChannelBar.ChannelMask;
        _model.Monophonic = _monoCheckBox.Checked;
        // The release note is parsed from the field's text on each save.
        _model.ReleaseNote = _releaseNoteHost.ParseValue();
    }
}
