/*
 * Edits a ButtonBankFilterItem through a form of bound fields. BuildView creates every field and
 * wires each change back to CommitChange from the base class. LoadFromModel copies the item's nine
 * settings into the fields, and SaveToModel copies them back in the same order. The event type
 * combo also decides whether the event controller field is enabled. BuildView has to run before
 * either copy method, because the fields only exist once it has built them.
 */
using System;
using System.Linq;
using GuiKit;
using GuiKit.Forms;

public sealed class BankSelectEditor : MappingEditorBase
{
    /// <summary>
    /// The edited item, typed as the concrete filter; the constructor's cast throws
    /// InvalidCastException for any other MidiFilterItem.
    /// </summary>
    ButtonBankFilterItem m_item;
    MidiChannelBar m_channels;
    TextField m_bankAControllers;
    IntegerField m_bankABase;
    IntegerField m_bankAMultiplier;
    TextField m_bankBControllers;
    IntegerField m_bankBBase;
    IntegerField m_bankBMultiplier;
    ComboBox<ButtonBankFilterItem.MidiEventType> m_eventType;
    IntegerField m_eventController;

    public BankSelectEditor(MidiFilterItem item) : base(item)
    {
        m_item = (ButtonBankFilterItem)item;
    }

    public override View BuildView()
    {
        LinearLayout layout = new LinearLayout(Orientation.Vertical) { Spacing = 5 };
        // The grid has six auto-sized columns filled with label/field pairs. Each bank row holds
        // the controllers, base and multiplier pairs. The last row is the event type label, the
        // combo spanning three columns, then the controller label and field, which again totals
        // six. The base and multiplier labels reuse the same two string entries for both banks.
        layout.InitSubViews = new View[]
        {
            new Label(Localizer.Localize(StringTable2.Get(-1952097088))),
            m_channels = new MidiChannelBar { Changed = CommitChange },
            new GridLayout
            {
                Columns = GridMetrics.Repeat(6, -2),
                ColumnSpacing = 5,
                RowSpacing = 5,
                InitSubViews = new View[]
                {
                    new Label(Localizer.Localize(StringTable2.Get(-1952097114))),
                    m_bankAControllers = new TextField { Changed = CommitChange },
                    new Label(Localizer.Localize(StringTable2.Get(-1952096949))),
                    m_bankABase = new IntegerField { HasSpinner = false, Width = 42, Changed = CommitChange },
                    new Label(Localizer.Localize(StringTable2.Get(-1952096900))),
                    m_bankAMultiplier = new IntegerField { HasSpinner = false, Width = 42, Changed = CommitChange },
                    new Label(Localizer.Localize(StringTable2.Get(-1952096913))),
                    m_bankBControllers = new TextField { Changed = CommitChange },
                    new Label(Localizer.Localize(StringTable2.Get(-1952096949))),
                    m_bankBBase = new IntegerField { HasSpinner = false, Width = 42, Changed = CommitChange },
                    new Label(Localizer.Localize(StringTable2.Get(-1952096900))),
                    m_bankBMultiplier = new IntegerField { HasSpinner = false, Width = 42, Changed = CommitChange },
                    new Label(Localizer.Localize(StringTable2.Get(-1952097008))),
                    m_eventType = new ComboBox<ButtonBankFilterItem.MidiEventType>
                    {
                        ColumnSpan = 3,
                        Width = -1,
                        FormatItem = x => ButtonBankFilterItem.GetEventTypeName(x),
                        LoadItems = Enum.GetValues(typeof(ButtonBankFilterItem.MidiEventType)).Cast<ButtonBankFilterItem.MidiEventType>(),
                        SelectionChanged = OnEventTypeChanged
                    },
                    new Label(Localizer.Localize(StringTable2.Get(-1952096963))),
                    m_eventController = new IntegerField { HasSpinner = false, Width = 42, Changed = CommitChange },
                }
            },
        };
        // Runs the combo's selection-changed path once before returning, so the controller field's
        // enabled state follows the initial selection instead of waiting for the user's first
        // change.
        m_eventType.OnSelectionChanged();
        return layout;
    }

    protected override void LoadFromModel()
    {
        m_channels.ChannelMask = m_item.ChannelMask;
        m_bankAControllers.Text = m_item.BankAControllers;
        m_bankABase.Value = m_item.BankABase;
        m_bankAMultiplier.Value = m_item.BankAMultiplier;
        m_bankBControllers.Text = m_item.BankBControllers;
        m_bankBBase.Value = m_item.BankBBase;
        m_bankBMultiplier.Value = m_item.BankBMultiplier;
        m_eventType.SelectedItem = m_item.EventType;
        m_eventController.Value = m_item.EventController;
    }

    protected override void SaveToModel()
    {
        m_item.ChannelMask = m_channels.ChannelMask;
        m_item.BankAControllers = m_bankAControllers.Text;
        m_item.BankABase = m_bankABase.Value;
        m_item.BankAMultiplier = m_bankAMultiplier.Value;
        m_item.BankBControllers = m_bankBControllers.Text;
        m_item.BankBBase = m_bankBBase.Value;
        m_item.BankBMultiplier = m_bankBMultiplier.Value;
        m_item.EventType = m_eventType.SelectedItem;
        m_item.EventController = m_eventController.Value;
    }

    /// <summary>
    /// Enables the event controller field only for event types that
    /// ButtonBankFilterItem.UsesEventController accepts. A disabled field keeps its value, and
    /// SaveToModel still writes it to the item. The change is then committed like any other edit.
    /// </summary>
    void OnEventTypeChanged()
    {
        m_eventController.Enabled = ButtonBankFilterItem.UsesEventController(m_eventType.SelectedItem);
        CommitChange();
    }
}
