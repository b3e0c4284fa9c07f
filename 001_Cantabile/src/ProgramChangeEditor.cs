/*
 * Edits a ProgramMapFilterItem, which maps a source program to a target program and a target
 * channel for the channels in a channel mask. BuildView creates a channel bar, two bank selectors
 * and a channel combo, and wires each of them to CommitChange. LoadFromModel and SaveToModel copy
 * the same four values between the item and those controls in opposite directions. BuildView must
 * run first, since it assigns every control field.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class ProgramChangeEditor : MappingEditorBase
{
    ProgramMapFilterItem item;
    MidiChannelBar channelBar;
    BankSelectControl sourceBank;
    BankSelectControl targetBank;
    IndexComboBox targetChannelCombo;
    public ProgramChangeEditor(MidiFilterItem filterItem) : base(filterItem)
    {
        // The cast fails with InvalidCastException unless the filter item is a
        // ProgramMapFilterItem.
        item = (ProgramMapFilterItem)filterItem;
    }
    public override View BuildView()
    {
        var layout = new LinearLayout(Orientation.Vertical) { Spacing = 5 };
        layout.InitSubViews = new View[]
        {
            new Label(Localizer.Localize(StringTable2.cca(-1952097088))),
            this.channelBar = new MidiChannelBar() { Changed = this.CommitChange, MultiSelect = false },
            new GridLayout()
            {
                Columns = GridMetrics.Repeat(2, -2),
                ColumnSpacing = 10,
                RowSpacing = 5,
                InitSubViews = new View[]
                {
                    new Label(Localizer.Localize(StringTable2.cca(-1952094613))),
                    this.sourceBank = new BankSelectControl() { Changed = this.CommitChange },
                    new Label(Localizer.Localize(StringTable2.cca(-1952094704))),
                    this.targetBank = new BankSelectControl() { Changed = this.CommitChange },
                    new Label(Localizer.Localize(StringTable2.cca(-1952095603))),
                    targetChannelCombo = new IndexComboBox() { SelectionChanged = this.CommitChange },
                }
            }
        };
        return layout;
    }
    /// <summary>
    /// The item's channel mask, both programs and the target channel index are pushed into their
    /// controls.
    /// </summary>
    protected override void LoadFromModel()
    {
        this.channelBar.ChannelMask = this.item.ChannelMask;
        this.sourceBank.SetValue(this.item.SourceProgram);
        this.targetBank.SetValue(this.item.TargetProgram);
        this.targetChannelCombo.SelectedItem = this.item.TargetChannel;
    }
    /// <summary>
    /// The controls are read back in the same order, and each one overwrites the matching item
    /// property.
    /// </summary>
    protected override void SaveToModel()
    {
        this.item.ChannelMask = this.channelBar.ChannelMask;
        this.item.SourceProgram = this.sourceBank.GetValue();
        this.item.TargetProgram = this.targetBank.GetValue();
        this.item.TargetChannel = this.targetChannelCombo.SelectedItem;
    }
}
