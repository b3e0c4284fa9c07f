/*
 * Editor view for a KeyRangeFilterItem. BuildView creates the controls and stores them in fields.
 * LoadFromModel copies the model's values into them, and SaveToModel copies them back. Every
 * control's change or click event calls CommitChange from the base class. Because the fields are
 * assigned only inside BuildView, it has to run before either copy method, or they hit null
 * fields.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class KeyRangeEditor : MappingEditorBase
{
    public KeyRangeEditor(MidiFilterItem modelToClone) : base(modelToClone)
    {
        // The cast throws InvalidCastException when given any other MidiFilterItem subtype, so
        // this editor only works with key-range items.
        _model = (KeyRangeFilterItem)modelToClone;
    }

    private KeyRangeFilterItem _model;
    /// <summary>
    /// Builds the view top to bottom: a label and channel bar, a six-column grid of range,
    /// transpose and output fields, then a row of three check boxes.
    /// </summary>
    public override GuiKit.Forms.View BuildView()
    {
        return new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical)
        {
            Spacing = 5,
            InitSubViews = new GuiKit.Forms.View[]
            {
                new GuiKit.Forms.Label(Localizer.Localize(StringTable2.cca(-1952097088)))
                /* 1 */,
                _channelSelect = new GuiKit.Forms.MidiChannelBar() { Changed = CommitChange }
                /* 2 */,
                new GuiKit.Forms.GridLayout()
                {
                    Columns = GuiKit.GridMetrics.Repeat(6, -2),
                    ColumnSpacing = 10,
                    RowSpacing = 5,
                    InitSubViews = new GuiKit.Forms.View[]
                    {
                        new GuiKit.Forms.Label(Localizer.Localize(StringTable2.cca(-1952096189)))
                        /* 1 */,
                        _keyRangeLowHost = new SpinnerTextField() { Changed = CommitChange }
                        /* 2 */,
                        new GuiKit.Forms.Label(Localizer.Localize(StringTable2.cca(-1952096147)))
                        /* 3 */,
                        _keyRangeHighHost = new SpinnerTextField() { Changed = CommitChange }
                        /* 4 */,
                        new GuiKit.Forms.Label(string.Empty) { ColumnSpan = 2 }
                        /* 5 */,
                        new GuiKit.Forms.Label(Localizer.Localize(StringTable2.cca(-1952096154)))
                        /* 6 */,
                        _transposeEditor = new IntegerSpinnerField() { Width = -1, Changed = CommitChange, ColumnSpan = 3 }
                        /* 7 */,
                        new GuiKit.Forms.Label(Localizer.Localize(StringTable2.cca(-1952096240)))
                        /* 8 */,
                        _outputChannel = new IndexComboBox() { SelectionChanged = CommitChange }
                    }
                }
                /* 3 */,
                new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
                {
                    Height = -2,
                    InitSubViews = new GuiKit.Forms.View[]
                    {
                        _checkBoxNotesOnly = new GuiKit.Forms.CheckBox(Localizer.Localize(StringTable2.cca(-1952096256))) { Click = CommitChange }
                        /* 1 */,
                        _checkBoxSuppressOutOfRange = new GuiKit.Forms.CheckBox(Localizer.Localize(StringTable2.cca(-1952096206))) { Click = CommitChange }
                        /* 2 */,
                        _checkBoxPassthroughOriginal = new GuiKit.Forms.CheckBox(Localizer.Localize(StringTable2.cca(-1952096049))) { Click = CommitChange }
                    }
                }
            }
        };
    }

    private GuiKit.Forms.MidiChannelBar _channelSelect;
    private SpinnerTextField _keyRangeLowHost;
    private SpinnerTextField _keyRangeHighHost;
    private IntegerSpinnerField _transposeEditor;
    private IndexComboBox _outputChannel;
    private GuiKit.Forms.CheckBox _checkBoxNotesOnly, _checkBoxSuppressOutOfRange, _checkBoxPassthroughOriginal;
    /// <summary>
    /// Pushes each model value into its control; the field-to-control pairing must match
    /// SaveToModel for a load/save round trip to keep values.
    /// </summary>
    protected override void LoadFromModel()
    {
        _channelSelect.ChannelMask = _model.ChannelMask;
        _keyRangeLowHost.DisplayValue(_model.KeyRangeLow);
        _keyRangeHighHost.DisplayValue(_model.KeyRangeHigh);
        _transposeEditor.SetIntValue(_model.Transpose);
        // The combo box works by index, so NewChannel is used directly as the selected index.
        _outputChannel.SelectedItem = _model.NewChannel;
        _checkBoxNotesOnly.Checked = _model.NotesOnly;
        _checkBoxSuppressOutOfRange.Checked = _model.SuppressOutOfRangeNotes;
        _checkBoxPassthroughOriginal.Checked = _model.PassthroughOriginalEvent;
    }

    /// <summary>
    /// Reads every control back into the model, overwriting all eight model properties on each
    /// save.
    /// </summary>
    protected override void SaveToModel()
    {
        _model.ChannelMask = _channelSelect.ChannelMask;
        // The low and high keys are parsed separately, and nothing here checks that low is at most
        // high.
        _model.KeyRangeLow = _keyRangeLowHost.ParseValue();
        _model.KeyRangeHigh = _keyRangeHighHost.ParseValue();
        _model.Transpose = _transposeEditor.GetIntValue();
        _model.NewChannel = _outputChannel.SelectedItem;
        _model.NotesOnly = _checkBoxNotesOnly.Checked;
        _model.SuppressOutOfRangeNotes = _checkBoxSuppressOutOfRange.Checked;
        _model.PassthroughOriginalEvent = _checkBoxPassthroughOriginal.Checked;
    }
}
