/*
 * Edits a KeyRangeToNoteFilter: channel mask, key range, target note and two flags. BuildView
 * creates the controls and stores them in fields, so it must run before LoadFromModel or
 * SaveToModel use them. LoadFromModel copies the filter's values into the controls. SaveToModel
 * reads the controls back into the filter. Every control reports its edits through CommitChange.
 */
using System;

public sealed class MidiInputEditor : MappingEditorBase
{
    KeyRangeToNoteFilter _filter;
    GuiKit.Forms.MidiChannelBar _channelBar;
    SpinnerTextField _keyRangeLow;
    SpinnerTextField _keyRangeHigh;
    SpinnerTextField _targetNote;
    GuiKit.Forms.CheckBox _retriggerable;
    GuiKit.Forms.CheckBox _suppressOutOfRangeNotes;

    public MidiInputEditor(MidiFilterItem item) : base(item)
    {
        // The cast goes through object and throws InvalidCastException at construction if the item
        // is not a KeyRangeToNoteFilter.
        _filter = (KeyRangeToNoteFilter)(object)item;
    }

    /// <summary>
    /// The grid has six auto-sized columns. The first row holds the "Key Range:" label, low field,
    /// "to" label and high field, then an empty label spanning two columns. That fills the row, so
    /// "Target Note:" starts the second row.
    /// </summary>
    public override GuiKit.Forms.View BuildView()
    {
        return new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical)
        {
            Spacing = 5,
            InitSubViews = new GuiKit.Forms.View[]
            {
                new GuiKit.Forms.Label(Localizer.Localize("Channels:")),
                _channelBar = new GuiKit.Forms.MidiChannelBar() { Changed = CommitChange },
                new GuiKit.Forms.GridLayout()
                {
                    Columns = GuiKit.GridMetrics.Repeat(6, -2),
                    ColumnSpacing = 10,
                    RowSpacing = 5,
                    InitSubViews = new GuiKit.Forms.View[]
                    {
                        new GuiKit.Forms.Label(Localizer.Localize("Key Range:")),
                        _keyRangeLow = new SpinnerTextField() { Changed = CommitChange },
                        new GuiKit.Forms.Label(Localizer.Localize("to")),
                        _keyRangeHigh = new SpinnerTextField() { Changed = CommitChange },
                        new GuiKit.Forms.Label(string.Empty) { ColumnSpan = 2 },
                        new GuiKit.Forms.Label(Localizer.Localize("Target Note:")),
                        _targetNote = new SpinnerTextField() { Changed = CommitChange },
                    }
                },
                new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
                {
                    Height = -2,
                    InitSubViews = new GuiKit.Forms.View[]
                    {
                        _retriggerable = new GuiKit.Forms.CheckBox(Localizer.Localize("Retrigger")) { Click = CommitChange },
                        _suppressOutOfRangeNotes = new GuiKit.Forms.CheckBox(Localizer.Localize("Suppress out of range notes")) { Click = CommitChange },
                    }
                }
            }
        };
    }

    /// <summary>
    /// Each control is set straight from the filter property of the same meaning, with no
    /// conversion.
    /// </summary>
    protected override void LoadFromModel()
    {
        _channelBar.ChannelMask = _filter.ChannelMask;
        _keyRangeLow.DisplayValue(_filter.KeyRangeLow);
        _keyRangeHigh.DisplayValue(_filter.KeyRangeHigh);
        _targetNote.DisplayValue(_filter.TargetNote);
        _retriggerable.Checked = _filter.Retriggerable;
        _suppressOutOfRangeNotes.Checked = _filter.SuppressOutOfRangeNotes;
    }

    /// <summary>
    /// The three note values are stored exactly as ParseValue returns them. Nothing in this method
    /// clamps them or checks that low is not above high.
    /// </summary>
    protected override void SaveToModel()
    {
        _filter.ChannelMask = _channelBar.ChannelMask;
        _filter.KeyRangeLow = _keyRangeLow.ParseValue();
        _filter.KeyRangeHigh = _keyRangeHigh.ParseValue();
        _filter.TargetNote = _targetNote.ParseValue();
        _filter.Retriggerable = _retriggerable.Checked;
        _filter.SuppressOutOfRangeNotes = _suppressOutOfRangeNotes.Checked;
    }
}
