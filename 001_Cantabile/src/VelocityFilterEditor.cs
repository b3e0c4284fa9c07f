/*
 * Edits a VelocityGateFilter through a form with a channel bar, a four-column grid for the
 * velocity bounds, velocity delta and new channel, and three option checkboxes. Every control
 * commits on change. LoadFromModel and SaveToModel copy the item's eight settings to and from
 * those controls. ApplyMidiMessage adds learning of velocity bounds from incoming notes and keeps
 * the delta box out of the base learning.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class VelocityFilterEditor : MappingEditorBase
{
    VelocityGateFilter m_item;
    MidiChannelBar m_channels;
    RangeSpinnerField m_velocityMin;
    RangeSpinnerField m_velocityMax;
    IndexComboBox m_newChannel;
    ControllerNumberBox m_velocityDelta;
    CheckBox m_notesOnly;
    CheckBox m_suppressOutOfRangeNotes;
    CheckBox m_passthroughOriginalEvent;

    public VelocityFilterEditor(MidiFilterItem item) : base(item)
    {
        m_item = (VelocityGateFilter)item;
    }

    public override View BuildView()
    {
        // Set up ahead of the layout with a -127 minimum, so the box accepts negative deltas as
        // well as positive ones.
        m_velocityDelta = new ControllerNumberBox();
        m_velocityDelta.SetMinimum(-127);
        m_velocityDelta.Changed = CommitChange;

        LinearLayout layout = new LinearLayout(Orientation.Vertical) { Spacing = 5 };
        // Four columns hold two label/field pairs per row: minimum and maximum velocity first,
        // then delta and new channel.
        layout.InitSubViews = new View[]
        {
            new Label(Localizer.Localize(StringTable2.Get(-1952097088))),
            m_channels = new MidiChannelBar { Changed = CommitChange },
            new GridLayout
            {
                Columns = GridMetrics.Repeat(4, -2),
                ColumnSpacing = 10,
                RowSpacing = 5,
                InitSubViews = new View[]
                {
                    new Label(Localizer.Localize(StringTable2.Get(-1952095047))),
                    m_velocityMin = new RangeSpinnerField { Changed = CommitChange },
                    new Label(Localizer.Localize(StringTable2.Get(-1952095647))),
                    m_velocityMax = new RangeSpinnerField { Changed = CommitChange },
                    new Label(Localizer.Localize(StringTable2.Get(-1952095066))),
                    m_velocityDelta,
                    new Label(Localizer.Localize(StringTable2.Get(-1952095603))),
                    m_newChannel = new IndexComboBox { SelectionChanged = CommitChange },
                }
            },
            new LinearLayout(Orientation.Horizontal)
            {
                Height = -2,
                InitSubViews = new View[]
                {
                    m_notesOnly = new CheckBox(Localizer.Localize(StringTable2.Get(-1952096256))) { Click = CommitChange },
                    m_suppressOutOfRangeNotes = new CheckBox(Localizer.Localize(StringTable2.Get(-1952096206))) { Click = CommitChange },
                    m_passthroughOriginalEvent = new CheckBox(Localizer.Localize(StringTable2.Get(-1952096049))) { Click = CommitChange },
                }
            },
        };
        return layout;
    }

    protected override void LoadFromModel()
    {
        m_channels.ChannelMask = m_item.ChannelMask;
        m_velocityMin.DisplayValue(m_item.VelocityMin);
        m_velocityMax.DisplayValue(m_item.VelocityMax);
        m_velocityDelta.SetValue(m_item.VelocityDelta);
        m_newChannel.SelectedItem = m_item.NewChannel;
        m_notesOnly.Checked = m_item.NotesOnly;
        m_suppressOutOfRangeNotes.Checked = m_item.SuppressOutOfRangeNotes;
        m_passthroughOriginalEvent.Checked = m_item.PassthroughOriginalEvent;
    }

    protected override void SaveToModel()
    {
        m_item.ChannelMask = m_channels.ChannelMask;
        // The bounds are parsed back from the spinner fields here, while LoadFromModel only
        // displays them.
        m_item.VelocityMin = m_velocityMin.ParseValue();
        m_item.VelocityMax = m_velocityMax.ParseValue();
        m_item.VelocityDelta = m_velocityDelta.GetValue();
        m_item.NewChannel = m_newChannel.SelectedItem;
        m_item.NotesOnly = m_notesOnly.Checked;
        m_item.SuppressOutOfRangeNotes = m_suppressOutOfRangeNotes.Checked;
        m_item.PassthroughOriginalEvent = m_passthroughOriginalEvent.Checked;
    }

    public override void ApplyMidiMessage(View view, MidiMessage message)
    {
        // For the two velocity fields, a note-on sets the field to its second data byte, which
        // MIDI defines as the velocity, and OnChanged then handles it as an edit. Other messages
        // aimed at these fields skip this step. Either way, control continues below to the base
        // handling.
        if (view == m_velocityMin || view == m_velocityMax)
        {
            if (message.IsNoteOn())
            {
                ((RangeSpinnerField)view).DisplayValue(message.GetData2());
                ((RangeSpinnerField)view).OnChanged();
            }
        }

        // The velocity delta box doesn't learn from MIDI
        if (view == m_velocityDelta)
            return;

        // Every view except the delta box reaches the base implementation, including the velocity
        // fields after a learned note-on.
        base.ApplyMidiMessage(view, message);
    }
}
