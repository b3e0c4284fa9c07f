/*
 * Runs a single shared dialog that listens to MIDI port events and controller input from the
 * routes of a chosen rack document, lists each distinct event it hears, and on OK writes the
 * chosen entry into a ParameterBinding. Open creates or reuses the static instance and calls
 * SetupDialog, which resolves the target binding source, fills the combo boxes and, through
 * SetPatchSelection, attaches handlers that feed OnPortEvent and OnControllerInput. Those handlers
 * apply the port filter, merge repeats in OnLearnedEvent and drop entries older than two seconds.
 * Closing detaches every handler and clears Instance, so the next Open builds a new dialog.
 */
using System;
using Cantabile.Core;
using GuiKit;
using GuiKit.Forms;
using System.Collections.Generic;
using System.Linq;

public sealed class LearnBindingDialog : Dialog
{
    /// <summary>
    /// The one open dialog, or null; Open reuses it and OnDidDisappear clears it.
    /// </summary>
    static LearnBindingDialog Instance;
    ViewContext Data;
    BindingSource TargetSource;
    RackDocument SelectedPatch;

    /// <summary>
    /// Every handler attached in SetPatchSelection is recorded in these two lists so
    /// CancelLearnSubscriptions can detach all of them before another patch is subscribed or the
    /// dialog closes.
    /// </summary>
    List<ChildCollectionHost> PortInputReceivers = new List<ChildCollectionHost>();
    List<SubscriptionTable> ControllerInputReceivers = new List<SubscriptionTable>();
    LinearLayout RowSwitchModeElement;
    LinearLayout RowSwitchKindElement;
    /// <summary>
    /// Set while OnOK writes the binding so TryClose does nothing during that window.
    /// </summary>
    bool InResult;

    public LearnedEntry Result;

    ListBox<LearnedEntry> LearnedEvents;
    ComboBox<RackDocument> PatchFilterElement;
    ComboBox<BindingSource> PortFilterElement;
    ComboBox<BindingPoint> BindingPointElement;

    /// <summary>
    /// One heard event: either a MIDI message from a port (FromMessage true) or a binding-point
    /// value from a controller (FromMessage false, with the value kept in Index).
    /// </summary>
    public sealed class LearnedEntry
    {
        public uint Timestamp;
        public BindingSource Source;
        public int Index;
        public MidiControllerEventKind EventKind;
        public int Data;
        public bool FromMessage;

        public LearnedEntry()
        {
        }

        public LearnedEntry(LearnedEntry r)
        {
            Timestamp = r.Timestamp;
            Source = r.Source;
            Index = r.Index;
            EventKind = r.EventKind;
            Data = r.Data;
            FromMessage = r.FromMessage;
        }

        /// <summary>
        /// Compares every field except Timestamp; on a match it also copies r's Timestamp into this
        /// entry, so a repeated event refreshes the age of the existing row instead of adding
        /// another.
        /// </summary>
        public bool Matches(LearnedEntry r)
        {
            if (Source != r.Source)
                return false;

            if (Index != r.Index)
                return false;

            if (EventKind != r.EventKind)
                return false;

            if (Data != r.Data)
                return false;

            if (FromMessage != r.FromMessage)
                return false;

            Timestamp = r.Timestamp;
            return true;
        }

        public override string ToString()
        {
            if (FromMessage)
            {
                var extra = MidiControllerEventInfo.FormatValue(EventKind, Data, false);
                // When FormatValue reports any value, the value part is left blank rather than
                // prefixed with "value".
                if (extra == "any value")
                    extra = string.Empty;
                else
                    extra = "value " + extra;

                // Index is shown one-based as the channel, so Index 0 displays as Channel 1.
                return string.Format(Localizer.Localize("Learned Controller {0}, {1} on {2} / Channel {3}"),
                    MidiControllerEventInfo.GetKindName(EventKind), extra,
                    Source.GetBindingDisplayName(), this.Index + 1);
            }
            else
            {
                // Controller entries name the preset whose binding point Id equals the stored
                // Index.
                var preset = Source.ListBindingPoints(true, false).FirstOrDefault(x => x.Id == Index);
                return string.Format("{0} / Preset {1}", Source.GetBindingDisplayName(), preset.Label);
            }
        }
    }

    /// <summary>
    /// Builds only the fixed layout; the combo boxes and the event list are filled later by
    /// SetupDialog and the event handlers.
    /// </summary>
    public LearnBindingDialog()
    {
        Title = Localizer.Localize("Cantabile - Learn Binding");
        TopMost = true;

        // Create the layout
        var rhsContents = new LinearLayout(Orientation.Vertical)
        {
            MinWidth = 480,
            MinHeight = 270,
            Padding = new EdgeInsets(10),
            Spacing = 5,

            InitSubViews = new View[]
            {
                // Send event label
                new Label(Localizer.Localize("Send a MIDI event to learn binding:")),

                // Events list
                LearnedEvents = new ListBox<LearnedEntry>()
                {
                    Width = -1, Height = -1,
                    FormatItem = (o) => o?.ToString() ?? Localizer.Localize("empty"),
                    DoubleClick = OnDoubleClick,
                },

                // Port
                new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 5,
                    Height = -2,
                    Width = -1,
                    Gravity = Gravity.VCenter,
                    InitSubViews = new View[]
                    {
                        new Label(Localizer.Localize("MIDI Port/Channel:"))
                        {
                            Width = 120,
                        },
                        PortFilterElement = new ComboBox<BindingSource>()
                        {
                            Width = -1,
                            FormatItem = (o) => o != null ? o.GetBindingDisplayName() : Localizer.Localize("any"),
                        },
                    }
                },

                // Binding point
                RowSwitchKindElement = new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 5,
                    Height = -2,
                    Width = -1,
                    Gravity = Gravity.VCenter,
                    InitSubViews = new View[]
                    {
                        new Label(Localizer.Localize("Binding Point:"))
                        {
                            Width = 120,
                        },
                        BindingPointElement = new ComboBox<BindingPoint>()
                        {
                            Width = -1,
                            FormatItem = FormatPatchFilterItem,
                        },
                    }
                },

                // Switch
                RowSwitchModeElement = new LinearLayout(Orientation.Horizontal)
                {
                    Spacing = 5,
                    Height = -2,
                    Width = -1,
                    Gravity = Gravity.VCenter,
                    InitSubViews = new View[]
                    {
                        new Label(Localizer.Localize("Switch/Preset:"))
                        {
                            Width = 120,
                        },
                        PatchFilterElement = new ComboBox<RackDocument>()
                        {
                            Width = -1,
                            FormatItem = (o) => o.GetNameOrFileName(),
                            SelectionChanged = OnPatchFilterChanged,
                        }
                    }
                },

                // OK/Cancel buttons
                new OKCancelButtons(Orientation.Horizontal),
            },
        };

        Content = rhsContents;
    }

    public static void Open(RackDocument DefaultSwitch, PlaylistItem DefaultItem, ParameterBinding Result, Window Owner)
    {
        // Wraps the arguments in a ViewContext whose only item is the given switch, holding the
        // owner window just through a weak reference.
        Open(new ViewContext()
        {
            Owner = DefaultItem,
            Items = new List<RackDocument>() { DefaultSwitch },
            Settings = Result,
            WindowRef = new System.WeakReference<Window>(Owner),
        });
    }

    public static void Open(ViewContext data)
    {
        // An existing dialog is brought to the front and reconfigured with the new data instead of
        // a second one being created.
        if (Instance != null)
        {
            Instance.Show();
            Instance.Activate();
        }
        else
        {
            Instance = new LearnBindingDialog()
            {
                Owner = AppHost.Shell,
            };

            Instance.Show();
            // Restores the placement that OnWillDisappear saved when the previous dialog closed.
            Instance.Placement = AppHost.Shell.LearnBindingDialogPlacement;
        }

        // Runs in both branches, so every Open replaces the previous context and its
        // subscriptions.
        Instance.SetupDialog(data);
    }

    public static void CloseInstance()
    {
        if (Instance != null)
        {
            // Goes through TryClose, so a close requested while OnOK is writing the result is
            // ignored.
            Instance.TryClose();
        }
    }

    private string FormatPatchFilterItem(BindingPoint P)
    {
        // Formats binding point combo entries; without a resolved target it shows "default"
        // instead of a name.
        if (TargetSource == null)
            return "default";

        return TargetSource.GetBindingDisplayName() + " on " + P.Label;
    }

    void EnsureDataUpToDate()
    {
        // Called from SetupDialog and again through Session.OnChanged, so the list is rebuilt from
        // scratch each time.
        BindingPointElement.Items.Clear();

        // Id lookup of the target's binding points; Dictionary.Add throws if two points share an
        // Id.
        Dictionary<int, BindingPoint> AvailablePortSpecs = new Dictionary<int, BindingPoint>();
        foreach (var i in TargetSource.ListBindingPoints(false, true))
        {
            AvailablePortSpecs.Add(i.Id, i);
        }

        // Keeps the session's index order and skips indices the target does not expose, e.g.
        // indices 3, 1, 9 with points 1 and 3 available list 3 then 1.
        foreach (int i in Data.Session.Indices)
        {
            BindingPoint v;
            if (AvailablePortSpecs.TryGetValue(i, out v))
            {
                BindingPointElement.Items.Add(v);
            }
        }

        BindingPointElement.SelectedIndex = 0;
    }

    // Everything about the dialog
    private void SetupDialog(ViewContext Data)
    {
        // Unregister callbacks
        if (this.Data != null && this.Data.Session != null)
            this.Data.Session.OnChanged = null;

        // Store data
        this.Data = Data;

        // Target source
        if (Data != null && Data.Document != null)
        {
            // TargetSource keeps its previous value when the new context has no Document.
            TargetSource = Data.Document.ResolveBindingPoints(null);
        }

        // Clear data
        PatchFilterElement.Items.Clear();
        BindingPointElement.Items.Clear();

        // With no context or no items, all learn handlers are detached and both combos stay empty;
        // OnDidDisappear reaches this path through SetupDialog(null).
        if (Data == null || (Data.Items == null) || (Data.Items.Count == 0))
        {
            CancelLearnSubscriptions();
            return;
        }

        // The binding point row is shown only when both a session and a resolved target exist.
        if (Data.Session != null && TargetSource != null)
        {
            EnsureDataUpToDate();
            RowSwitchKindElement.Gone = false;
            if (Data.Session.IsSelected)
            {
                // Only a selected session gets the refresh callback, and the callback is cleared
                // at the start of the next SetupDialog call.
                Data.Session.OnChanged = EnsureDataUpToDate;
            }
        }
        else
        {
            RowSwitchKindElement.Gone = true;
        }

        // Add switches to combo box
        PatchFilterElement.Items.AddRange(Data.Items);
        // The first item becomes the active patch; if setting SelectedItem afterwards raises
        // SelectionChanged, SetPatchSelection returns at once because that patch is already
        // selected.
        SetPatchSelection(Data.Items[0]);
        PatchFilterElement.SelectedItem = SelectedPatch;
    }

    void SetPatchSelection(RackDocument SelectedPatchParam)
    {
        // Reselecting the current patch keeps the existing subscriptions.
        if (SelectedPatch == SelectedPatchParam)
            return;

        // Unsubscribe from existing
        CancelLearnSubscriptions();
        SelectedPatch = SelectedPatchParam;

        // Sources offered in the port filter, with duplicates removed by the set; only routes with
        // a child host are added. Routes with index levels and the dialog's own Document are
        // passed over.
        var sources = new HashSet<BindingSource>();

        // Iterate the patches
        foreach (var activeSwitch in SelectedPatch.EnumerateRoutes(true).Where((by) => by.__n7b1c92a38126d36a3ff79155() && by.GetIndexLevelCount() == 0 && (by != Data.Document)))
        {
            // Setup for joint learn
            var wrapper = activeSwitch.ResolveBindingPoints(null);
            // Routes exposing a child host send raw MIDI messages to OnPortEvent; the lambda
            // captures ci so the handler knows which source sent each message.
            var ci = wrapper as IChainHolder;
            if (ci != null)
            {
                var iir = ci.GetChildHost();
                if (iir != null)
                {
                    PortInputReceivers.Add(iir);
                    sources.Add(wrapper);
                    iir.SetChangeHandler((message) => OnPortEvent(ci, message));
                }
            }

            // Routes that provide a binding range report controller values to OnControllerInput;
            // one route can be subscribed both ways.
            var bpci = wrapper as IBindingRangeProvider;
            if (bpci != null)
            {
                ControllerInputReceivers.Add(bpci.Notifier());
                bpci.Notifier().KeyNotified = (value) => OnControllerInput(wrapper, value);
            }
        }

        PortFilterElement.Items.Clear();
        // A null entry goes first and shows as "any"; while it is selected, the event handlers
        // accept events from every source. The rest are sorted by display name.
        PortFilterElement.Items.AddRange(Enumerable.Repeat<BindingSource>(null, 1).Concat(sources.OrderBy((s) => s.GetBindingDisplayName())));
        PortFilterElement.SelectedItem = null;
    }

    void CancelLearnSubscriptions()
    {
        // Each handler is cleared before the lists are emptied so the routes stop calling into
        // this dialog.
        PortInputReceivers.ForEach(r => r.SetChangeHandler(null));
        PortInputReceivers.Clear();

        ControllerInputReceivers.ForEach(r => r.KeyNotified = null);
        ControllerInputReceivers.Clear();
    }

    protected override void OnWillAppear()
    {
        // A null placeholder shows as "empty" until the first event arrives, and the age sweep in
        // the event handlers removes it.
        LearnedEvents.Items.Add(null);
        LearnedEvents.TakeFocus();
    }

    public void TryClose()
    {
        if (!InResult)
        {
            Close();
        }
    }

    public override void OnOK()
    {
        // Check selected item
        Result = LearnedEvents.SelectedItem;
        // Uses the selected entry, or the only entry when exactly one real entry is listed;
        // otherwise it prompts and leaves the dialog open. An empty list and several unselected
        // entries both get the "select an event" prompt.
        if (Result == null)
        {
            if (LearnedEvents.Items.Count == 1 && LearnedEvents.Items[0] != null)
            {
                Result = LearnedEvents.Items[0];
            }
            else if (LearnedEvents.Items.Count == 1 && LearnedEvents.Items[0] == null)
            {
                MessageBox.Information(Localizer.Localize("Please move a knob or trigger the footswitch to learn the assignment"));
                return;
            }
            else
            {
                MessageBox.Information(Localizer.Localize("Please select an event from the list to be learned"));
                return;
            }
        }

        InResult = true;
        try
        {
            // Without an existing binding, a new one is created and inserted into the selected
            // patch's MIDI assignments under Data.Owner with index -1.
            if (Data.Settings == null)
            {
                Data.Settings = new ParameterBinding();
                SelectedPatch.GetMidiAssignments().InsertBinding(Data.Owner, -1, Data.Settings);
            }

            BindingSource source = Result.Source;

            // Fill in the record
            Data.Settings.SetSourceObject(source.GetResolvedFrom().GetStoredName());
            // The binding point name comes from the entry's Index, which holds the channel for
            // port messages and the reported value for controller input.
            Data.Settings.SetSourceBindingPointName(source.GetNameByCode(false, Result.Index));
            Data.Settings.SetSourceMidiEventKind(Result.EventKind);
            Data.Settings.SetSourceController(Result.Data);

            // The target side is written only when a binding point is selected in the combo.
            if (BindingPointElement.SelectedIndex >= 0)
            {
                Data.Settings.SetTargetObject(TargetSource.GetResolvedFrom().GetStoredName());
                Data.Settings.SetTargetBindingPointName(BindingPointElement.SelectedItem.Name);
            }
        }
        finally
        {
            InResult = false;
        }

        // Runs after InResult is reset, so this close is not suppressed.
        TryClose();
    }

    /// <summary>
    /// Saves the placement for the next Open and reactivates the owner window if it is still alive.
    /// </summary>
    protected override void OnWillDisappear()
    {
        // Store the placement
        AppHost.Shell.LearnBindingDialogPlacement = Placement;

        GuiKit.Window Owner;
        if (Data.WindowRef != null && Data.WindowRef.TryGetTarget(out Owner) && Owner != null)
            Owner.Activate();

        base.OnWillDisappear();
    }

    protected override void OnDidDisappear()
    {
        base.OnDidDisappear();

        // Detaches all handlers and the session callback before the instance is dropped.
        SetupDialog(null);

        // Clean up
        Instance = null;
    }

    // Received a learned event
    private void OnLearnedEvent(LearnedEntry evt)
    {
        // Any stops at the first match, and Matches refreshes that entry's timestamp; only events
        // not already listed are appended.
        if (LearnedEvents.Items.Any((x) => x != null && x.Matches(evt)))
            return;

        // Add it
        LearnedEvents.Items.Add(evt);
    }

    void OnControllerInput(BindingSource Source, int Value)
    {
        // With a specific port selected in the filter, events from other sources are ignored.
        if (PortFilterElement.SelectedItem != null && PortFilterElement.SelectedItem != Source)
            return;

        // Controller input becomes an entry with no MIDI kind, zero Data and the reported value as
        // Index.
        var learned = new LearnedEntry()
        {
            Timestamp = AudioEngine.SystemTimeMS(),
            Source = Source,
            Index = Value,
            EventKind = MidiControllerEventKind.None,
            Data = 0,
            FromMessage = false,
        };

        // After adding, entries more than 2000 ms older than this event are removed along with the
        // null placeholder; the difference is computed in uint arithmetic.
        OnLearnedEvent(learned);

        // Remove any old events
        LearnedEvents.Items.RemoveAll((entry) => ((entry == null) || ((learned.Timestamp - entry.Timestamp) > 2000)));
    }

    void OnPortEvent(IChainHolder Source, MidiControllerEventInfo Message)
    {
        if (PortFilterElement.SelectedItem != null && PortFilterElement.SelectedItem != Source)
            return;

        var learned = new LearnedEntry()
        {
            Timestamp = AudioEngine.SystemTimeMS(),
            Source = (BindingSource)Source,
            Index = Message.Number,
            EventKind = Message.Kind,
            Data = Message.Value,
            FromMessage = true,
        };

        // Note and program change messages also add a copy with Data -1, and banked program
        // changes a copy with Data 0x808080, so such events list two entries that differ only in
        // Data.
        LearnedEntry extraElement = null;
        switch (Message.Kind)
        {
            case MidiControllerEventKind.Note:
                extraElement = new LearnedEntry(learned) { Data = -1 };
                break;

            case MidiControllerEventKind.ProgramChange:
                // Program changes store the message's LowLimit rather than its Value.
                learned.Data = Message.LowLimit;
                extraElement = new LearnedEntry(learned) { Data = -1 };
                break;

            case MidiControllerEventKind.BankedProgramChange:
                // Packs the three 7-bit fields of LowLimit into separate bytes, e.g. LowLimit =
                // 1<<14 | 2<<7 | 3 = 16643 gives 0x010203.
                learned.Data = ((Message.LowLimit >> 14) & 0x7f) << 16 | ((Message.LowLimit >> 7) & 0x7f) << 8 | (Message.LowLimit & 0x7f);
                extraElement = new LearnedEntry(learned) { Data = 0x808080 };
                break;
        }

        // The extra copy is listed before the exact entry, and each passes through the duplicate
        // check separately.
        if (extraElement != null)
            OnLearnedEvent(extraElement);

        OnLearnedEvent(learned);

        // Remove any old events
        LearnedEvents.Items.RemoveAll((entry) => ((entry == null) || ((learned.Timestamp - entry.Timestamp) > 2000)));
    }

    void OnDoubleClick()
    {
        // Double-clicking an entry accepts it exactly as OK does.
        OnOK();
    }

    void OnPatchFilterChanged()
    {
        // Choosing another patch in the combo rebuilds the learn subscriptions for that patch's
        // routes.
        SetPatchSelection(PatchFilterElement.SelectedItem);
    }
}
