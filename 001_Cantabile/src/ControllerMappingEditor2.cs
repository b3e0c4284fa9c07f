/*
 * Edits a SysexDecoderItem filter, which combines a sysex pattern with a MIDI channel, controller
 * kind, controller number, value and suppress flag. BuildView creates the controls and assigns the
 * fields, so it must run before LoadFromModel or SaveToModel touch them. Every control reports
 * edits through CommitChange from the base class. LoadFromModel copies the item into the controls
 * and SaveToModel copies the controls back into the item. Both methods end by refreshing the hint
 * label from the item's pattern check.
 */
using System;
using GuiKit;
using GuiKit.Forms;

public sealed class ControllerMappingEditor2 : MappingEditorBase
{
    SysexDecoderItem item;
    MidiChannelBar channelBar;
    CCMapEditor.ControllerKindList controllerKindList;
    ControllerNumberBox controllerNumberBox;
    RangeSpinnerField valueField;
    TextField patternField;
    Label hintLabel;
    CheckBox suppressCheckBox;
    public ControllerMappingEditor2(MidiFilterItem filterItem) : base(filterItem)
    {
        // The cast throws InvalidCastException if the base editor is handed any other filter item
        // type.
        item = (SysexDecoderItem)filterItem;
    }
    public override View BuildView()
    {
        // The number box and range field are built and wired before the layout so they can be
        // configured first; they are then placed in the grid and stored in their fields by the
        // initializer.
        var numberBox = new ControllerNumberBox();
        numberBox.SetShowsFirstSpecialText(true);
        numberBox.Changed = this.CommitChange;
        var rangeField = new RangeSpinnerField();
        rangeField.SetAllowsEmpty(true);
        rangeField.Changed = this.CommitChange;
        var layout = new LinearLayout(Orientation.Vertical) { Spacing = 5 };
        // The controller kind list's handler retargets both the number box and the value field to
        // the newly selected kind before committing. This means the number and value are read
        // under the new kind's rules.
        layout.InitSubViews = new View[]
        {
            this.hintLabel = new Label(StringTable2.cca(-1952099202)) { Width = -1 },
            new LinearLayout(Orientation.Horizontal) {
                Spacing = 5,
                InitSubViews = new View[] {
                    this.patternField = new TextField() { Width = -1, Changed = this.CommitChange },
                    new Button(SpecialButton.DropDown) { MinHeight = 22, PopupMenu = new MenuBuilder(this.GetPatternField), PopupMenuBelow = false },
                }
            },
            new Label(Localizer.Localize(StringTable2.cca(-1952094323))),
            this.channelBar = new MidiChannelBar() { Changed = this.CommitChange, MultiSelect = false, HasSameButton = false },
            new GridLayout() {
                Height = -2,
                Columns = GridMetrics.Repeat(5, -2),
                ColumnSpacing = 10,
                RowSpacing = 10,
                InitSubViews = new View[] {
                    new Label(Localizer.Localize(StringTable2.cca(-1952094283))),
                    this.controllerKindList = new CCMapEditor.ControllerKindList() { ColumnSpan = 4, SelectionChanged = () => { this.controllerNumberBox.SetControllerKind(this.controllerKindList.SelectedItem); this.valueField.SetRangeForKind(this.controllerKindList.SelectedItem); this.CommitChange(); } },
                    new Label(Localizer.Localize(StringTable2.cca(-1952095139))),
                    this.controllerNumberBox = numberBox,
                    new Label(Localizer.Localize(StringTable2.cca(-1952095161))),
                    this.valueField = rangeField,
                    this.suppressCheckBox = new CheckBox(Localizer.Localize(StringTable2.cca(-1952095115))) { Click = this.CommitChange },
                }
            }
        };
        return layout;
    }
    /// <summary>
    /// The kind is pushed into the number box and value field before their DisplayValue calls, so
    /// each value is shown using the kind's settings rather than the previous ones.
    /// </summary>
    protected override void LoadFromModel()
    {
        this.channelBar.Channel = this.item.Channel;
        this.controllerKindList.SelectedItem = this.item.ControllerKind;
        this.controllerNumberBox.SetControllerKind(this.item.ControllerKind);
        this.controllerNumberBox.DisplayValue(this.item.Controller);
        this.valueField.SetRangeForKind(this.item.ControllerKind);
        this.valueField.DisplayValue(this.item.Value);
        this.patternField.Text = this.item.SysexPattern;
        this.suppressCheckBox.Checked = this.item.Suppress;
        UpdateHint();
    }
    /// <summary>
    /// Every control is read back into the item. The hint is then recomputed so any pattern error
    /// reflects the text just saved.
    /// </summary>
    protected override void SaveToModel()
    {
        this.item.Channel = this.channelBar.Channel;
        this.item.ControllerKind = this.controllerKindList.SelectedItem;
        this.item.Controller = this.controllerNumberBox.ParseValue();
        this.item.Value = this.valueField.ParseValue();
        this.item.SysexPattern = this.patternField.Text;
        this.item.Suppress = this.suppressCheckBox.Checked;
        UpdateHint();
    }
    /// <summary>
    /// The hint starts with the localized base text. When the item's GetPatternText returns a
    /// non-null value, a formatted localized message containing that value is appended. A null
    /// result leaves only the base text.
    /// </summary>
    void UpdateHint()
    {
        String text = Localizer.Localize(StringTable2.cca(-1952095133));
        var err = this.item.GetPatternText();
        if (err != null)
        {
            text += String.Format(Localizer.Localize(StringTable2.cca(-1952095217)), err);
        }
        this.hintLabel.Text = text;
    }
    public override void ApplyMidiMessage(View view, MidiMessage message)
    {
        base.ApplyMidiMessage(view, message);
    }
    /// <summary>
    /// Passed to the MenuBuilder of the pattern drop-down button, which gets the pattern text field
    /// from it.
    /// </summary>
    TextBase GetPatternField()
    {
        return this.patternField;
    }
}
