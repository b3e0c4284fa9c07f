/*
 * Edits a MIDI split filter item. BuildView lays out a channel bar, a split point, lower and upper
 * channel and transpose fields, and a notes-only check box, each wired to CommitChange when
 * edited. LoadFromModel copies the filter's values into these controls and SaveToModel copies them
 * back, so both need BuildView to have created the controls first. All three are overrides of
 * MappingEditorBase members.
 */
using GuiKit;
using GuiKit.Forms;
using PetaJson;

public sealed class SplitEditor : MappingEditorBase
{
    private MidiSplitFilterItem splitFilter;
    private MidiChannelBar channelBar;
    private SpinnerTextField splitPointField;
    private CheckBox notesOnlyCheckBox;
    private IndexComboBox lowerChannelCombo;
    private IntegerSpinnerField lowerTransposeField;
    private IndexComboBox upperChannelCombo;
    private IntegerSpinnerField upperTransposeField;

    public SplitEditor(MidiFilterItem item)
        : base(item)
    {
        // The base constructor runs first; the cast throws InvalidCastException unless item is a
        // MidiSplitFilterItem.
        this.splitFilter = (MidiSplitFilterItem)item;
    }

    public override View BuildView()
    {
        return new LinearLayout(Orientation.Vertical)
        {
            Spacing = 5.0,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize(StringTable2.cca(-1952097088))),
                this.channelBar = new MidiChannelBar 
                { 
                    Changed = CommitChange, 
                },
                new GridLayout
                {
                    Columns = GridMetrics.Repeat(4, -2),
                    ColumnSpacing=5,
                    RowSpacing=5,
                    Height = -2,
                    InitSubViews = new View[]
                    {						
                        new Label(Localizer.Localize(StringTable2.cca(-1952094680))),
                        this.splitPointField = new SpinnerTextField()
                        {
                            Changed = CommitChange
                        },
                        new Label(Localizer.Localize(StringTable2.cca(-1952094508))) { ColumnSpan = 2 },
                        new Label(Localizer.Localize(StringTable2.cca(-1952094479))),														
                        this.lowerChannelCombo = new IndexComboBox()
                        {
                            SelectionChanged=CommitChange,
                        },
                        new Label(Localizer.Localize(StringTable2.cca(-1952096154))),
                        this.lowerTransposeField = new IntegerSpinnerField
                        {
                            Width = 160,
                            Changed = CommitChange,
                        },
                        new Label(Localizer.Localize(StringTable2.cca(-1952094561))),
                        this.upperChannelCombo = new IndexComboBox
                        {
                            SelectionChanged = CommitChange,
                        },
                        new Label(Localizer.Localize(StringTable2.cca(-1952097307))),
                        this.upperTransposeField = new IntegerSpinnerField
                        {
                            Width=160,
                            Changed = CommitChange,
                        }
                    }
                },
                this.notesOnlyCheckBox = new CheckBox(Localizer.Localize(StringTable2.cca(-1952096256)))
                {
                    // The check box reports edits through Click, while the other controls use
                    // Changed or SelectionChanged.
                    Click = CommitChange,
                }
            }
        };


    }


    /// <summary>
    /// The control fields are set only in BuildView, so calling this earlier throws
    /// NullReferenceException.
    /// </summary>
    protected override void LoadFromModel()
    {
        this.channelBar.ChannelMask = this.splitFilter.ChannelMask;
        this.splitPointField.DisplayValue(this.splitFilter.SplitPoint);
        this.notesOnlyCheckBox.Checked = this.splitFilter.NotesOnly;
        // Channels are assigned as ints, matching the unboxing casts in SaveToModel.
        this.lowerChannelCombo.SelectedItem = this.splitFilter.LowerChannel;
        this.lowerTransposeField.SetIntValue(this.splitFilter.LowerTranspose);
        this.upperChannelCombo.SelectedItem = this.splitFilter.UpperChannel;
        this.upperTransposeField.SetIntValue(this.splitFilter.UpperTranspose);
        this.notesOnlyCheckBox.Checked = this.splitFilter.NotesOnly;
    }

    protected override void SaveToModel()
    {
        this.splitFilter.ChannelMask = this.channelBar.ChannelMask;
        this.splitFilter.SplitPoint = this.splitPointField.ParseValue();
        this.splitFilter.NotesOnly = this.notesOnlyCheckBox.Checked;
        // The (int) cast unboxes SelectedItem, so it must hold a boxed int; a null or any other
        // type throws.
        this.splitFilter.LowerChannel = (int)this.lowerChannelCombo.SelectedItem;
        this.splitFilter.LowerTranspose = this.lowerTransposeField.GetIntValue();
        this.splitFilter.UpperChannel = (int)this.upperChannelCombo.SelectedItem;
        this.splitFilter.UpperTranspose = this.upperTransposeField.GetIntValue();
        this.splitFilter.NotesOnly = this.notesOnlyCheckBox.Checked;
    }
}
