/*
 * Edits a SysexEncoderFilter mapping. BuildView creates the form, LoadFromModel copies the
 * filter's channel mask, controller kind, controller number, value, sysex pattern and suppress
 * flag into the controls, and SaveToModel copies them back. Every control's change event calls
 * CommitChange from the base class. A change of controller kind first reconfigures the number and
 * value fields for that kind. Both load and save end by rebuilding the help label from the
 * filter's current sysex pattern, so BuildView must have run first, because it assigns the fields
 * they write to.
 */
using Cantabile.Core;
using Cantabile;
using GuiKit;
using GuiKit.Forms;

public sealed class ControllerMappingEditor : MappingEditorBase
{
    /// <summary>
    /// The filter being edited. It is the same object passed to the base constructor, cast once
    /// here so its filter-specific properties can be read and written.
    /// </summary>
    private SysexEncoderFilter m_device;
    private MidiChannelBar m_midiChannel;
    private CCMapEditor.ControllerKindList m_controllerKind;
    private ControllerNumberBox m_controller;
    private RangeSpinnerField m_value;
    private TextField m_sysex;
    private Label m_docs;
    private CheckBox m_suppress;

    public ControllerMappingEditor(MidiFilterItem dev) : base(dev)
    {
        // The cast throws InvalidCastException when the item is not a SysexEncoderFilter, so this
        // editor can only be built for that filter type.
        m_device = (SysexEncoderFilter)dev;
    }

    public override View BuildView()
    {
        // Controller #
        this.m_controller = new ControllerNumberBox();
        // The controller number and value fields are created ahead of the layout because the grid
        // initializer below places these existing instances rather than new ones.
        this.m_controller.SetAllowsEmpty(true);
        this.m_controller.Changed = ()=>CommitChange();

        // Controller Value
        this.m_value = new RangeSpinnerField();
        this.m_value.SetAllowsEmpty(true);
        this.m_value.Changed = ()=>CommitChange();

        return new LinearLayout(Orientation.Vertical)
        {
            Spacing = 5,
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize("建立新對應項,以下的觸發器將送出一個 MIDI CC 事件 ...")) {},

                // MIDI channels
                this.m_midiChannel = new MidiChannelBar()
                {
                    Changed=()=>CommitChange(),
                    MultiSelect=true,
                },

                new GridLayout()
                {
                    Height = -2,
                    Columns = GridMetrics.Repeat(5, -2),
                    ColumnSpacing = 10,
                    RowSpacing = 10,
                    InitSubViews = new View[]
                    {
                        // Controller kind
                        new Label(Localizer.Localize("控制器:")),
                        this.m_controllerKind = new CCMapEditor.ControllerKindList()
                        {
                            ColumnSpan = 4,
                            SelectionChanged=()=>OnControllerKindChanged(),
                        },

                        // Controller #
                        new Label(Localizer.Localize("控制器 #:")),
                        this.m_controller,

                        // Controller Value
                        new Label(Localizer.Localize("測量值:")),
                        this.m_value,

                        this.m_suppress = new CheckBox(Localizer.Localize("抑制對應到的 MIDI 訊息"))
                        {
                            Click=()=>CommitChange(),
                        },
                    },
                },

                this.m_docs = new Label(StringTable2.Get(-1952099202))
                {
                    Width = -1,
                },

                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 5,
                    InitSubViews = new View[]
                    {
                        this.m_sysex = new TextField()
                        {
                            Width = -1,
                            Changed = () => CommitChange(),
                        },

                        new Button(SpecialButton.AddDropdown)
                        {
                            MinHeight = 22,
                            PopupMenu = new MenuBuilder(()=>m_sysex),
                            PopupMenuBelow = false,
                        },
                    },
                },
            },
        };
    }

    protected override void LoadFromModel()
    {
        this.m_midiChannel.ChannelMask = this.m_device.ChannelMask;
        // The kind goes to the list and then to the number and value fields before their values
        // are shown, so each field is already set up for that kind when SetValue and DisplayValue
        // run.
        this.m_controllerKind.SelectedItem = this.m_device.ControllerKind;
        this.m_controller.SetControllerKind(this.m_device.ControllerKind);
        this.m_controller.SetValue(this.m_device.Controller);
        this.m_value.SetRangeForKind(this.m_device.ControllerKind);
        this.m_value.DisplayValue(this.m_device.Value);
        this.m_sysex.Text = this.m_device.SysexPattern;
        this.m_suppress.Checked = this.m_device.Suppress;
        RefreshDocs();
    }

    protected override void SaveToModel()
    {
        this.m_device.ChannelMask = this.m_midiChannel.ChannelMask;
        // The kind is read from the list. The number and value fields only receive it, through
        // SetControllerKind and SetRangeForKind.
        this.m_device.ControllerKind = this.m_controllerKind.SelectedItem;
        this.m_device.Controller = this.m_controller.GetValue();
        this.m_device.Value = this.m_value.ParseValue();
        this.m_device.SysexPattern = this.m_sysex.Text;
        this.m_device.Suppress = this.m_suppress.Checked;
        // Refreshing after the save lets the help text reflect a sysex pattern the user has just
        // typed.
        RefreshDocs();
    }

    void RefreshDocs()
    {
        var docs = Localizer.Localize(StringTable2.Get(-1952095173));

        // The example sentence is appended only when the filter reports a pattern. When
        // GetSysexPattern returns null, the label shows just the base text.
        if (this.m_device.GetSysexPattern() != null)
        {
            docs += string.Format(Localizer.Localize("For example, the pattern \"{0}\""), this.m_device.GetSysexPattern());
        }

        this.m_docs.Text = docs;
    }

    public override void ApplyMidiMessage(View v, MidiMessage value)
    {
        // No editor-specific handling is done here; every learned MIDI message goes straight to
        // the base class.
        base.ApplyMidiMessage(v, value);
    }

    void OnControllerKindChanged()
    {
        // The number and value fields are reconfigured for the new kind before CommitChange, so
        // SaveToModel reads them under the new kind's settings.
        this.m_controller.SetControllerKind(this.m_controllerKind.SelectedItem);
        this.m_value.SetRangeForKind(this.m_controllerKind.SelectedItem);
        this.CommitChange();
    }
}
