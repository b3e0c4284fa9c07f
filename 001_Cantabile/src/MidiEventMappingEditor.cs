/*
 * Edits a VelocityCurveFilter: the incoming event kind, an optional controller number, the channel
 * mask, the input and output ranges, the mode and the curve. LoadFromModel and SaveToModel copy
 * these between the controls and the filter, and both redraw a LinePlot preview whose function
 * asks the filter itself to apply its curve. OnEventKindChanged rescales the preview and the four
 * range fields to the selected kind and shows the controller number field only for kinds that have
 * one. It runs at the end of BuildView, on each load, and from the kind list through
 * OnEventKindChanged_, which also commits. Learned note-on messages can fill the two input range
 * fields.
 */
using Cantabile.Core;
using Cantabile;
using GuiKit;
using GuiKit.Forms;

public sealed class MidiEventMappingEditor : MappingEditorBase
{
    /// <summary>
    /// The filter edited here. The cast in the constructor throws if the item is of another type.
    /// </summary>
    private VelocityCurveFilter m_device;
    private MidiChannelBar m_midiChannel;
    private RangeSpinnerField m_inputMin;
    private RangeSpinnerField m_inputMax;
    private RangeSpinnerField m_outputMin;
    private RangeSpinnerField m_outputMax;
    private Slider m_curve;
    private ComboBox<int> m_mode;
    private ComboBox<VelocityCurveFilter.EventKinds> m_eventKind;
    private Label m_eventControllerLabel;
    private IntegerField m_eventController;
    private LinePlot m_preview;

    public MidiEventMappingEditor(MidiFilterItem dev) : base(dev)
    {
        m_device = (VelocityCurveFilter)dev;
    }

    public override View BuildView()
    {
        var view = new LinearLayout(Orientation.Vertical)
        {
            Spacing = 15,
            InitSubViews = new View[]
            {
                // MIDI channels
                this.m_midiChannel = new MidiChannelBar()
                {
                    Changed=()=>CommitChange(),
                },

                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 5,
                    InitSubViews = new View[]
                    {
                        new LinearLayout(Orientation.Vertical)
                        {
                            Spacing = 5,
                            Height = -2,
                            Width = -2,

                            InitSubViews = new View[]
                            {
                                // Incoming event
                                new LinearLayout(Orientation.Horizontal)
                                {
                                    Spacing = 5,
                                    InitSubViews = new View[]
                                    {
                                        this.m_eventKind = new ComboBox<VelocityCurveFilter.EventKinds>()
                                        {
                                            Width = 160,
                                            FormatItem = x => VelocityCurveFilter.EventKindNames[(int)x],
                                            LoadItems = new VelocityCurveFilter.EventKinds[] {
                                                VelocityCurveFilter.EventKinds.NotesAndAftertouch,
                                                VelocityCurveFilter.EventKinds.Notes,
                                                VelocityCurveFilter.EventKinds.Aftertouch,
                                                VelocityCurveFilter.EventKinds.Controller,
                                                VelocityCurveFilter.EventKinds.FineController,
                                                VelocityCurveFilter.EventKinds.ChannelPressure,
                                                VelocityCurveFilter.EventKinds.PitchBend,
                                                VelocityCurveFilter.EventKinds.RPNCoarse,
                                                VelocityCurveFilter.EventKinds.RPNFine,
                                                VelocityCurveFilter.EventKinds.NRPNCoarse,
                                                VelocityCurveFilter.EventKinds.NRPNFine,
                                            },
                                            SelectionChanged = ()=>OnEventKindChanged_(),
                                        },
                                        this.m_eventControllerLabel = new Label("控制器 #:"),
                                        this.m_eventController = new IntegerField() { Width=60, Changed=()=>CommitChange() },
                                    },
                                },

                                // Mode
                                new LinearLayout(Orientation.Horizontal)
                                {
                                    MarginTop=8,
                                    InitSubViews = new View[]
                                    {
                                        this.m_mode = new ComboBox<int>
                                        {
                                            FormatItem = x => x==0 ? Localizer.Localize("範圍") : Localizer.Localize("曲線"),
                                            LoadItems = new int[] { 0, 1 },
                                            SelectedItem = m_device.Mode,
                                            Width = 80,
                                            SelectionChanged = ()=>CommitChange(),
                                        },

                                        this.m_curve = new Slider()
                                        {
                                            Width=220,
                                            ValueChanged=()=>CommitChange(),
                                        },

                                    },
                                },

                                // Parameters
                                new GridLayout()
                                {
                                    Columns = GridMetrics.Repeat(4, -2),
                                    ColumnSpacing = 10,
                                    RowSpacing = 5,
                                    InitSubViews = new View[]
                                    {
                                        new Label(Localizer.Localize("輸入最小值:")),
                                        this.m_inputMin = new RangeSpinnerField() { Changed=()=>CommitChange() },
                                        new Label(Localizer.Localize("輸入最大值:")),
                                        this.m_inputMax = new RangeSpinnerField() { Changed=()=>CommitChange() },
                                        new Label(Localizer.Localize("輸出最小值:")),
                                        this.m_outputMin = new RangeSpinnerField() { Changed=()=>CommitChange() },
                                        new Label(Localizer.Localize("輸出最大值:")),
                                        this.m_outputMax = new RangeSpinnerField() { Changed=()=>CommitChange() },
                                    },
                                },
                            },
                        },

                        this.m_preview = new LinePlot()
                        {
                            Width = 122,
                            Height = 122,
                            XRangeMin = 0,
                            XRangeMax = 129,
                            YRangeMin = 0,
                            YRangeMax = 128,
                            Function = ApplyRemapFunction,
                        },
                    },
                },
            },
        };

        // This is called only after the whole tree is built, because it sets limits on the
        // preview, the four range fields and the controller field, all of which are assigned in
        // the initializer above. The first call always does its work because m_eventKindApplied is
        // still false.
        OnEventKindChanged();
        return view;
    }

    protected override void LoadFromModel()
    {
        this.m_eventKind.SelectedItem = this.m_device.EventKind;
        // Applied right after the kind is selected and before the controller number and range
        // values are written, so the fields already have the visibility and limits of the loaded
        // kind.
        this.OnEventKindChanged();
        this.m_eventController.Value = this.m_device.EventController;
        this.m_midiChannel.ChannelMask = this.m_device.ChannelMask;
        this.m_inputMin.DisplayValue(this.m_device.InputMin);
        this.m_inputMax.DisplayValue(this.m_device.InputMax);
        this.m_outputMin.DisplayValue(this.m_device.OutputMin);
        this.m_outputMax.DisplayValue(this.m_device.OutputMax);
        // The filter stores Curve and the slider holds (Curve + 1) / 2; SaveToModel applies the
        // inverse, Value * 2 - 1. For example, Curve 0 shows as 0.5 and Curve -1 as 0, and a
        // slider value of 0.25 saves back as -0.5.
        this.m_curve.Value = (this.m_device.Curve + 1) / 2;
        this.m_mode.SelectedItem = this.m_device.Mode;
        this.m_preview.Redraw();
    }

    protected override void SaveToModel()
    {
        this.m_device.ChannelMask = this.m_midiChannel.ChannelMask;
        this.m_device.InputMin = this.m_inputMin.ParseValue();
        this.m_device.InputMax = this.m_inputMax.ParseValue();
        this.m_device.OutputMin = this.m_outputMin.ParseValue();
        this.m_device.OutputMax = this.m_outputMax.ParseValue();
        this.m_device.Curve = (float)(this.m_curve.Value * 2) - 1;
        this.m_device.Mode = this.m_mode.SelectedItem;
        this.m_device.EventKind = this.m_eventKind.SelectedItem;
        this.m_device.EventController = this.m_eventController.Value;
        // Redrawn after the filter is updated, because ApplyRemapFunction evaluates the filter's
        // own ApplyCurve rather than the control values.
        this.m_preview.Redraw();
    }

    /// <summary>
    /// Last kind the ranges were applied for; once ranges have been applied, repeated calls for the
    /// same kind return early.
    /// </summary>
    private VelocityCurveFilter.EventKinds m_prevEventKind;
    /// <summary>
    /// This flag stops the first call from being skipped. m_prevEventKind starts at the enum's
    /// default value, and if that is also the selected kind, the equality test alone would return
    /// before any ranges were set.
    /// </summary>
    private bool m_eventKindApplied;

    void OnEventKindChanged()
    {
        var newEventKind = this.m_eventKind.SelectedItem;
        if (this.m_eventKindApplied && this.m_prevEventKind == newEventKind)
            return;

        this.m_eventKindApplied = true;
        this.m_prevEventKind = newEventKind;

        // GetFineBase decides whether the kind has a controller number and bounds that number.
        // GetValueRange gives the size of the value scale used for the range fields and the
        // preview.
        var controllerNumberMax = VelocityCurveFilter.GetFineBase(newEventKind);
        var zeroBasedControllerNumberMax = VelocityCurveFilter.GetValueRange(newEventKind);

        // Update preview limits
        this.m_preview.XRangeMax = zeroBasedControllerNumberMax + 1;
        this.m_preview.YRangeMax = zeroBasedControllerNumberMax;

        // Show/hide the event number field
        bool bShowEventNumber = controllerNumberMax > 0;
        this.m_eventControllerLabel.Visible = bShowEventNumber;
        this.m_eventController.Visible = bShowEventNumber;

        // Update value ranges
        this.m_inputMin.SetRange(0, zeroBasedControllerNumberMax - 1, false);
        this.m_inputMax.SetRange(0, zeroBasedControllerNumberMax - 1, false);
        this.m_outputMin.SetRange(0, zeroBasedControllerNumberMax - 1, false);
        this.m_outputMax.SetRange(0, zeroBasedControllerNumberMax - 1, false);

        this.m_eventController.MinValue = 0;
        // With a GetFineBase result of 128, the controller number is limited to 0 to 127.
        this.m_eventController.MaxValue = controllerNumberMax - 1;
        // The current value is assigned back to itself so that it goes through the setter again
        // once the new MinValue and MaxValue are in place.
        this.m_eventController.Value = this.m_eventController.Value;
    }

    void OnEventKindChanged_()
    {
        // Reconfiguring first and committing second means the save sees the new kind's ranges and
        // field visibility.
        OnEventKindChanged();
        CommitChange();
    }

    public override void ApplyMidiMessage(View v, MidiMessage value)
    {
        // Only the two input range fields learn from MIDI. For them, a note-on sets the field to
        // the message's second data byte, which for note-on is the velocity, and OnChanged is then
        // called on the field. Other message kinds leave the field untouched, and base handling
        // runs for every view.
        if (v==this.m_inputMin || v==this.m_inputMax)
        {
            var vf = (RangeSpinnerField)v;
            if (value.IsNoteOn())
            {
                vf.DisplayValue(value.GetData2());
                vf.OnChanged();
            }
        }

        base.ApplyMidiMessage(v, value);
    }

    double ApplyRemapFunction(double channelValue)
    {
        // The filter's ApplyCurve result is narrowed to float before being returned as a double.
        return (float)m_device.ApplyCurve(channelValue);
    }
}
