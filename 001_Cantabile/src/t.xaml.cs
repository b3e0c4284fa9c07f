/*
 * Edits a MIDI suppress filter through a form. BuildView creates the controls and keeps them in
 * fields, LoadFromModel copies the filter's channel mask, event flags and note and controller
 * settings into them, and SaveToModel writes every control back to the same filter. Each control's
 * change, selection or click handler is the inherited CommitChange. The fields are assigned only
 * inside BuildView, so it must run before load or save, which would otherwise hit null controls.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class MidiFilterEditorView : MappingEditorBase
{
    /// <summary>
    /// Same object as the constructor's item, held under its filter type so load and save can reach
    /// its properties.
    /// </summary>
    MidiSuppressFilter filter;
    MidiChannelBar midiChannelMaskBox;
    CheckBox aftertouchCheckBox;
    CheckBox programChangeCheckBox;
    CheckBox channelPressureCheckBox;
    CheckBox pitchBendCheckBox;
    TextField controllersTextBox;
    /// <summary>
    /// A text field, not a check box, bound as free text to filter.Notes.
    /// </summary>
    TextField notesCheckBox;
    /// <summary>
    /// Both behaviour combos list exactly true and false under two localized labels, and the
    /// selection is stored directly as AllowControllers or AllowNotes.
    /// </summary>
    ComboBox<bool> controllersBehaviourComboBox;
    ComboBox<bool> notesBehaviourComboBox;

    public MidiFilterEditorView(MidiFilterItem item)
        : base(item)
    {
        // The cast goes through object, so it compiles for any item but throws
        // InvalidCastException here if the item is not a MidiSuppressFilter.
        filter = (MidiSuppressFilter)(object)item;
    }

    public override View BuildView()
    {
        // The upper grid has four columns, so its eight children form two rows of combo, label,
        // text field and trailing label, with notes first and controllers second. The lower grid
        // fills two rows column by column, giving two columns of two event check boxes.
        return new LinearLayout(Orientation.Vertical)
        {
            Spacing = 5,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize(StringTable2.cca(-1952097088))),
                midiChannelMaskBox = new MidiChannelBar() { Changed = CommitChange },
                new GridLayout()
                {
                    Columns = GridMetrics.Repeat(4, -2),
                    ColumnSpacing = 5,
                    RowSpacing = 5,
                    Height = -2,
                    InitSubViews = new View[]
                    {
                        notesBehaviourComboBox = new ComboBox<bool>()
                        {
                            FormatItem = value => value ? Localizer.Localize(StringTable2.cca(-1952094393)) : Localizer.Localize(StringTable2.cca(-1952083265)),
                            LoadItems = new bool[] { true, false },
                            SelectionChanged = CommitChange,
                            Width = 75,
                        },
                        new Label(Localizer.Localize(StringTable2.cca(-1952094341))),
                        notesCheckBox = new TextField() { Changed = CommitChange },
                        new Label(Localizer.Localize(StringTable2.cca(-1952094361))) { GravityOverride = Gravity.Left },
                        controllersBehaviourComboBox = new ComboBox<bool>()
                        {
                            FormatItem = value => value ? Localizer.Localize(StringTable2.cca(-1952094393)) : Localizer.Localize(StringTable2.cca(-1952083265)),
                            LoadItems = new bool[] { true, false },
                            SelectionChanged = CommitChange,
                            Width = 75,
                        },
                        new Label(Localizer.Localize(StringTable2.cca(-1952094448))),
                        controllersTextBox = new TextField() { Changed = CommitChange },
                        new Label(Localizer.Localize(StringTable2.cca(-1952094406))) { GravityOverride = Gravity.Left },
                    },
                },
                new GridLayout()
                {
                    Rows = GridMetrics.Repeat(2, -2),
                    ColumnSpacing = 10,
                    LayoutDirection = GridLayoutDirection.Vertical,
                    InitSubViews = new View[]
                    {
                        aftertouchCheckBox = new CheckBox(Localizer.Localize(StringTable2.cca(-1952094432))) { Click = CommitChange },
                        programChangeCheckBox = new CheckBox(Localizer.Localize(StringTable2.cca(-1952094259))) { Click = CommitChange },
                        channelPressureCheckBox = new CheckBox(Localizer.Localize(StringTable2.cca(-1952094213))) { Click = CommitChange },
                        pitchBendCheckBox = new CheckBox(Localizer.Localize(StringTable2.cca(-1952094237))) { Click = CommitChange },
                    },
                },
            },
        };
    }

    protected override void LoadFromModel()
    {
        midiChannelMaskBox.ChannelMask = filter.ChannelMask;

        // A box is checked when its flag is set; with EventMask equal to AfterTouch | PitchBend,
        // only the first and last boxes are checked.
        aftertouchCheckBox.Checked = (filter.EventMask & MidiSuppressFilter.EventKinds.AfterTouch) != 0;
        programChangeCheckBox.Checked = (filter.EventMask & MidiSuppressFilter.EventKinds.ProgramChange) != 0;
        channelPressureCheckBox.Checked = (filter.EventMask & MidiSuppressFilter.EventKinds.ChannelPressure) != 0;
        pitchBendCheckBox.Checked = (filter.EventMask & MidiSuppressFilter.EventKinds.PitchBend) != 0;

        // Each combo holds both values, so any stored bool matches an item.
        controllersBehaviourComboBox.SelectedItem = filter.AllowControllers;
        notesBehaviourComboBox.SelectedItem = filter.AllowNotes;
        controllersTextBox.Text = filter.Controllers;
        notesCheckBox.Text = filter.Notes;
    }

    protected override void SaveToModel()
    {
        filter.ChannelMask = midiChannelMaskBox.ChannelMask;

        // The mask is rebuilt from the four boxes alone, so only program change checked gives
        // ProgramChange, and any other bits EventMask held before are dropped.
        filter.EventMask =
            (aftertouchCheckBox.Checked ? MidiSuppressFilter.EventKinds.AfterTouch : 0) |
            (programChangeCheckBox.Checked ? MidiSuppressFilter.EventKinds.ProgramChange : 0) |
            (channelPressureCheckBox.Checked ? MidiSuppressFilter.EventKinds.ChannelPressure : 0) |
            (pitchBendCheckBox.Checked ? MidiSuppressFilter.EventKinds.PitchBend : 0);

        filter.AllowControllers = controllersBehaviourComboBox.SelectedItem;
        filter.AllowNotes = notesBehaviourComboBox.SelectedItem;
        filter.Controllers = controllersTextBox.Text;
        filter.Notes = notesCheckBox.Text;
    }
}
