/*
 * Edits a NoteToControllerItem filter through a form of channel, mode, note range, value and
 * target fields. The constructor keeps the typed filter, BuildView creates and wires the controls,
 * and LoadFromModel copies the filter into them. Every control's Changed or SelectionChanged
 * handler goes to CommitChange, and SaveToModel writes each field back to the filter. The two
 * value-row labels are reset from the mode on load and on every mode change.
 */
using GuiKit;
using GuiKit.Forms;
using System;

public sealed class NoteModifierEditor : MappingEditorBase
{
    private NoteToControllerItem filter;
    private MidiChannelBar channel;
    private ComboBox<NoteToControllerItem.NoteMode> mode;
    private ControllerNumberBox modifierController;
    private SpinnerTextField noteMin;
    private SpinnerTextField noteMax;
    private RangeSpinnerField minValue;
    private RangeSpinnerField maxValue;
    private IndexComboBox targetChannel;
    private ControllerNumberBox targetController;
    private Label labelN;
    private Label labelValue;

    public NoteModifierEditor(MidiFilterItem c)
        : base(c)
    {
        // The cast throws InvalidCastException for any other item type; load and save use this
        // typed reference.
        filter = (NoteToControllerItem)c;
    }

    public override View BuildView()
    {
        // Built ahead of the layout so it can be set up before being placed in the grid; only this
        // controller box gets SetAllowNone(true), not targetController.
        modifierController = new ControllerNumberBox();
        modifierController.SetAllowNone(true);
        modifierController.Changed = CommitChange;

        // The grid has six columns. Mode spans three cells, so each grid row fills exactly: mode
        // and modifier; then the note range with minValue; then target controller, target channel
        // and maxValue. Every field is assigned inside this initializer, so the fields are null
        // until BuildView runs, and LoadFromModel and SaveToModel rely on it having run.
        return
            new LinearLayout(Orientation.Vertical)
            {
                Spacing = 5,
                InitSubViews = new View[]
                {
                    new Label(Localizer.Localize("Monitored Channels:")),
                    channel = new MidiChannelBar() { Changed = CommitChange },
                    new GridLayout()
                    {
                        Columns = GridMetrics.Repeat(6, -2),
                        ColumnSpacing = 5,
                        RowSpacing = 5,
                        InitSubViews = new View[] 
                        {
                            new Label(Localizer.Localize("Mode:")),
                            mode = new ComboBox<NoteToControllerItem.NoteMode>() 
                            { 
                                Width = -1,
                                FormatItem = (i) => i == NoteToControllerItem.NoteMode.Variable ? Localizer.Localize("Variable") : Localizer.Localize("Buttons"), 
                                SelectionChanged = OnChangeMode,
                                LoadItems = new NoteToControllerItem.NoteMode[] { NoteToControllerItem.NoteMode.Variable, NoteToControllerItem.NoteMode.Buttons },
                                ColumnSpan = 3
                            },
                            new Label(Localizer.Localize("Modifier Controller:")),
                            modifierController,
                            new Label(Localizer.Localize("Monitored Note Range:")),
                            noteMin = new SpinnerTextField() { Changed = CommitChange },
                            new Label(Localizer.Localize("to")),
                            noteMax = new SpinnerTextField() { Changed = CommitChange },
                            labelValue = new Label("Note Off:"),
                            minValue = new RangeSpinnerField() { Changed = CommitChange },
                            new Label(Localizer.Localize("Target Controller:")),
                            targetController = new ControllerNumberBox() { Changed = CommitChange },
                            new Label(Localizer.Localize("Target Channel:")),
                            targetChannel = new IndexComboBox() { SelectionChanged = CommitChange },
                            labelN = new Label("Note Off:"),
                            maxValue = new RangeSpinnerField() { Changed = CommitChange }
                        }
                    }
                }
            };
    }

    /// <summary>
    /// Buttons mode labels the two value rows Note On and Note Off; any other mode labels them Note
    /// Value and Max Value.
    /// </summary>
    private void UpdateModeLabels()
    {
        if (mode.SelectedItem == NoteToControllerItem.NoteMode.Buttons)
        {
            labelValue.Text = Localizer.Localize("Note On:");
            labelN.Text = Localizer.Localize("Note Off:");
        }
        else
        {
            labelValue.Text = Localizer.Localize("Note Value:");
            labelN.Text = Localizer.Localize("Max Value:");
        }
    }

    /// <summary>
    /// Relabels before committing so the labels already match the newly chosen mode.
    /// </summary>
    private void OnChangeMode()
    {
        UpdateModeLabels();
        CommitChange();
    }

    /// <summary>
    /// Needs BuildView to have run first. The labels are refreshed explicitly at the end so they
    /// match filter.Mode after loading.
    /// </summary>
    protected override void LoadFromModel()
    {
        channel.ChannelMask = filter.ChannelMask;
        mode.SelectedItem = filter.Mode;
        modifierController.DisplayValue(filter.ModifierController);
        noteMin.DisplayValue(filter.NoteMin);
        noteMax.DisplayValue(filter.NoteMax);
        minValue.DisplayValue(filter.MinValue);
        maxValue.DisplayValue(filter.MaxValue);
        targetChannel.SelectedItem = filter.TargetChannel;
        targetController.DisplayValue(filter.TargetController);

        UpdateModeLabels();
    }

    /// <summary>
    /// Mirrors LoadFromModel field for field: a field added to one must be added to the other, or
    /// it would be shown but never saved, or saved but never shown.
    /// </summary>
    protected override void SaveToModel()
    {
        filter.ChannelMask = channel.ChannelMask;
        filter.Mode = mode.SelectedItem;
        filter.ModifierController = modifierController.ParseValue();
        filter.NoteMin = noteMin.ParseValue();
        filter.NoteMax = noteMax.ParseValue();
        filter.MinValue = minValue.ParseValue();
        filter.MaxValue = maxValue.ParseValue();
        filter.TargetChannel = targetChannel.SelectedItem;
        filter.TargetController = targetController.ParseValue();
    }

    /// <summary>
    /// MIDI messages aimed at the target controller box or either value field are dropped here.
    /// Every other child, including modifierController and the note range fields, is passed to the
    /// base handling.
    /// </summary>
    public override void ApplyMidiMessage(View child, MidiMessage message)
    {
        if (child == this.targetController)
        {
            return;
        }

        if (child == this.minValue || child == this.maxValue)
        {
            return;
        }

        base.ApplyMidiMessage(child, message);
    }
}
