/*
 * An on-screen piano keyboard view that sends played notes and sustain as MIDI through a named
 * port, and lights its keys from incoming MIDI while the audio engine runs. The constructor
 * registers the port name, hooks engine start and stop, the keyboard callbacks and updates to the
 * enabled items. OnEngineStateChanged resolves the sender and an input endpoint that feeds
 * OnMidiInput, and tears them down when the engine stops. Enabled MIDI routes are shown as colored
 * key ranges that can be resized, transposed or edited from the keyboard. The active octaves are
 * kept in step with a SongProject's keyboard state, and compact mode swaps between two remembered
 * heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile;
using GuiKit;
using GuiKit.Composited;

public sealed class OnscreenKeyboardView : LinearLayout, IBindingHost
{
    /// <summary>
    /// The name is localized the same way both when it is registered and when it is looked up in
    /// the running engine, so the lookups find what was registered.
    /// </summary>
    const string PortName = "On-Screen Keyboard";

    public OnscreenKeyboardView() : base(Orientation.Vertical)
    {
        AutomationGroup = true;
        AutomationId = "OnscreenKeyboard";
        Width = -1;
        Height = 70;
        MinHeight = 60;
        MaxHeight = 350;
        Padding = new EdgeInsets(0);

        // Create keyboard
        _toolbar = new KeyboardToolbar();
        _keyboard = _toolbar.GetKeyboard();
        SubViews.Add(_toolbar);

        // Registering under this name before the engine runs lets OnEngineStateChanged find the
        // sender and group by the same name once it starts.
        MidiSender.Register(Localizer.Localize(PortName));
        NativeWindowItem.Register(Localizer.Localize(PortName));

        // Watch for the audio engine starting and stopping
        var engine = HostController.GetInstance().GetAudioEngine();
        // The lambda captures the engine instance. Every change in its running state either
        // resolves the ports again or clears them.
        engine.AddRunningChangedHandler(() => OnEngineStateChanged(engine));

        _keyboard.KeyDown = OnKeyDown;
        // Key up sends a note-off with velocity 0 on the current channel. Sustain up sends CC 64
        // with value 0, the counterpart of the 127 sent by OnSustainDown.
        _keyboard.KeyUp = (note) => Send(MidiMessage.CreateNoteOff(GetChannel(), note, 0));
        _keyboard.SustainDown = OnSustainDown;
        _keyboard.SustainUp = () => Send(MidiMessage.CreateControlChange(GetChannel(), 64, 0, 0));
        _keyboard.AddOctavesChangedHandler(OnKeyboardOctavesChanged);
        _keyboard.KeyRangeSelected = (item) => { };
        // Resizing and transposing write straight onto the route while the drag goes on. Only
        // committing a range asks the host to schedule an update of the enabled items.
        _keyboard.KeyRangeCommitted = (item) => HostController.GetInstance().ScheduleEnabledItemsUpdate();
        _keyboard.KeyRangeResized = (item, min, max) =>
        {
            ((MidiRoute)item).KeyRangeMin = min;
            ((MidiRoute)item).KeyRangeMax = max;
        };
        _keyboard.KeyRangeTransposed = (item, transpose) => ((MidiRoute)item).Transpose = transpose;
        _keyboard.KeyRangeDoubleClicked = (item) => MidiRouteDialog.ShowForRoute((MidiRoute)item);

        HostController.GetInstance().AddEnabledItemsHandler(OnEnabledItemsChanged);

        _commandDispatcher = new CommandDispatcher(this);
    }

    /// <summary>
    /// Every command name returns the single dispatcher built over this view in the constructor.
    /// </summary>
    public ICommandTarget GetCommandTarget(string name)
    {
        return _commandDispatcher;
    }

    /// <summary>
    /// When the engine runs, the sender and group are looked up by port name, and an endpoint is
    /// created only if the group exists. It is attached to the monitor graph and delivers messages
    /// to OnMidiInput. When the engine stops, the endpoint is detached before it is disposed, and
    /// the references are cleared so Send does nothing. All keys are released so none stay shown as
    /// held.
    /// </summary>
    void OnEngineStateChanged(MetronomeSettings engine)
    {
        if (engine.IsRunning())
        {
            _midiSender = engine.FindMidiSender(Localizer.Localize(PortName));
            _inputPort = engine.FindMidiGroup(Localizer.Localize(PortName));
            if (_inputPort != null)
            {
                _endpoint = new EndpointNode();
                _endpoint.SetTarget(_inputPort);
                _endpoint.SetContainer(engine.GetMonitorGraph());
                _endpoint.SetHandler(OnMidiInput);
            }
        }
        else
        {
            if (_endpoint != null)
            {
                _endpoint.SetContainer(null);
                _endpoint.Dispose();
                _endpoint = null;
            }
            _midiSender = null;
            _inputPort = null;
            _keyboard.SetAllKeysDown(false);
        }
    }

    /// <summary>
    /// Each enabled route becomes one key range item. The route's own color is used unless it is
    /// Auto; then the target object's color is used, or Default if no target is found. The label is
    /// null when there is no target. Tag keeps the route so FindItem and the context menu can get
    /// it back. When no ranges remain, they are hidden.
    /// </summary>
    void OnEnabledItemsChanged(List<MidiRoute> routes)
    {
        _keyboard.SetItems(routes.Select(route =>
        {
            var target = route.GetOwner().GetHost().FindObject(route.GetTargetKind(), route.GetTargetName());
            return new PianoKeyboard.KeyRangeItem()
            {
                MinKey = route.KeyRangeMin,
                MaxKey = route.KeyRangeMax,
                Transpose = route.Transpose,
                Color = route.GetKeyRangeColor() == BasicColor.Auto ? (target == null ? BasicColor.Default : target.Color) : route.GetKeyRangeColor(),
                Label = target == null ? null : route.GetTargetDescription(),
                Tag = route,
            };
        }).ToList());

        if (_keyboard.GetItems().Count == 0)
            SetKeyRangesVisible(false);
    }

    /// <summary>
    /// Shows the view and its key ranges, takes focus and selects the range whose Tag is this
    /// route.
    /// </summary>
    public void ShowKeyRange(MidiRoute route)
    {
        Gone = false;
        SetKeyRangesVisible(true);
        TakeFocus();
        _keyboard.SelectItem(_keyboard.FindItem(route));
    }

    public bool HasKeyRange(MidiRoute route)
    {
        return _keyboard.FindItem(route) != null;
    }

    public SongProject GetOctaveSource()
    {
        return _octaveSource;
    }

    /// <summary>
    /// The changed handler moves from the old song's keyboard state to the new one, so only the
    /// current song drives the octave window. Its octaves are applied at once. With null, the
    /// keyboard keeps the octaves it last had.
    /// </summary>
    public void SetOctaveSource(SongProject value)
    {
        if (_octaveSource != null)
        {
            _octaveSource.GetOnscreenKeyboardState().RemoveChangedHandler(UpdateKeyWindow);
        }

        _octaveSource = value;

        if (_octaveSource != null)
        {
            _octaveSource.GetOnscreenKeyboardState().AddChangedHandler(UpdateKeyWindow);

            UpdateKeyWindow();
        }
    }

    /// <summary>
    /// Only called while _octaveSource is non-null: either right after it is set, or through the
    /// handler attached to it.
    /// </summary>
    void UpdateKeyWindow()
    {
        _keyboard.SetActiveOctaves(_octaveSource.GetOnscreenKeyboardState().ActiveOctaveA, _octaveSource.GetOnscreenKeyboardState().ActiveOctaveB);
    }

    public PianoKeyboard GetKeyboard()
    {
        return _keyboard;
    }

    /// <summary>
    /// The channel is read on every send, so a channel picked in the toolbar takes effect on the
    /// next note. The toolbar offers 0..15 and shows them as 1..16.
    /// </summary>
    int GetChannel()
    {
        return AppHost.Shell.QuickController.GetMidiChannel();
    }

    /// <summary>
    /// Messages are dropped silently while no sender is resolved, for example when the engine is
    /// stopped.
    /// </summary>
    void Send(MidiMessage message)
    {
        if (_midiSender != null)
            _midiSender.Send(message);
    }

    /// <summary>
    /// Data1 of a note message is the note number, used here to light or release that key.
    /// </summary>
    void OnMidiInput(MidiMessage message)
    {
        if (message.IsNoteOn())
            _keyboard.SetKeyState(message.GetData1(), true);

        if (message.IsNoteOff())
            _keyboard.SetKeyState(message.GetData1(), false);

        if (message.IsControlChange() && message.GetControlChangeNumber() == 123 || message.GetControlChangeNumber() == 120)
            _keyboard.SetAllKeysDown(false);
    }

    /// <summary>
    /// The route items are inserted at index 2, after "Mappings ..." and its separator, and only
    /// when a key range is selected. If the menu is opened without a position, it is anchored at
    /// the selected range's center, or else at (5, 5).
    /// </summary>
    public override void OnContextMenu(PointerKind clickKind, View clickedControl, Vector? at)
    {
        // Take focus
        TakeFocus();

        Menu m = new Menu(null);
        m.InitItems = new MenuBase[]
        {
            new MenuItem(Localizer.Localize("Mappings ..."), "OSC.ViewMappings") { Hidden = !AppInfo.HasEdition(FeatureFlag.Automation) },
            new MenuSeparator(){Hidden = !AppInfo.HasEdition(FeatureFlag.Automation)},
            new MenuItem(Localizer.Localize("Show/Hide Mappings"), "OSC.ToggleMappings") { Hidden = !AppInfo.HasEdition(FeatureFlag.Automation) },
            new MenuSeparator(){Hidden = !AppInfo.HasEdition(FeatureFlag.Automation)},
            new MenuItem(Localizer.Localize("Hide"), "view.hideOnscreenKeyboard"),
        };

        var selected = _keyboard.GetSelectedItem();
        if (selected != null)
        {
            var route = (MidiRoute)selected.Tag;
            if (at == null)
                at = _keyboard.GetItemBounds(selected).Center;

            ListHelper.InsertRange(m.Items, 2, new MenuBase[]
            {
                new MenuItem(string.Format(Localizer.Localize("Use as &Zone Split Key ({0})"), route.GetName2()), (string)null) { Clicked = (mi) => MidiRouteDialog.ShowForRoute(route) },
                new MenuItem(Localizer.Localize("Full Range"), (string)null) { Clicked = (mi) => { route.KeyRangeMin = 0; route.KeyRangeMax = 127; } },
                new MenuItem(Localizer.Localize("Hide Key Range"), (string)null) { Clicked = (mi) => route.SetShowKeyRange(false) },
                new CommandMenuItem(route, null, true, Localizer.Localize("&Transpose...")),
                new MenuSeparator(),
            });
        }

        TrackPopupMenu(m, at == null ? new Vector(5, 5) : at.Value, clickKind);
    }

    bool IBindingHost.KeepsBindingObject()
    {
        return false;
    }

    /// <summary>
    /// Gives the current song's keyboard state as the binding object, or null when no song is set.
    /// KeepsBindingObject returns false.
    /// </summary>
    object IBindingHost.GetBindingObject()
    {
        if (_octaveSource == null)
            return null;
        return _octaveSource.GetOnscreenKeyboardState();
    }

    public bool IsCompact()
    {
        return _keyboard.IsCompact();
    }

    /// <summary>
    /// The early return stops the saved height from being overwritten when the mode does not
    /// change. On each switch, the current Height is stored for the mode being left, and the other
    /// mode's saved height is restored. Example: expanded at 120 and switching to compact stores
    /// 120 and sets Height to 30 with MinHeight 20. Switching back stores 30 and restores 120 with
    /// MinHeight 60.
    /// </summary>
    public void SetCompact(bool value)
    {
        if (_keyboard.IsCompact() == value)
            return;

        _keyboard.SetCompact(value);
        _toolbar.SetButtonRowHidden(value);
        if (_keyboard.IsCompact())
        {
            _expandedHeight = Height;
            Height = _compactHeight;
            MinHeight = GetCompactMinHeight();
            _keyboard.SetReferenceHeight(_expandedHeight);
            _keyboard.SetOctaveBarVisible(false);
        }
        else
        {
            _compactHeight = Height;
            Height = _expandedHeight;
            MinHeight = GetExpandedMinHeight();
            _keyboard.SetOctaveBarVisible(true);
        }
    }

    public bool AreKeyRangesVisible()
    {
        return _keyboard.AreKeyRangesVisible();
    }

    public void SetKeyRangesVisible(bool value)
    {
        _keyboard.SetKeyRangesVisible(value);
    }

    /// <summary>
    /// These getters and setters use the live Height for the mode currently shown and the stored
    /// field for the other mode. This lets both sizes be read or set in either mode.
    /// </summary>
    public double GetExpandedHeight()
    {
        if (!IsCompact())
            return Height;
        else
            return _expandedHeight;
    }

    public void SetExpandedHeight(double value)
    {
        if (!IsCompact())
            Height = value;
        else
            _expandedHeight = value;
    }

    public double GetCollapsedHeight()
    {
        if (IsCompact())
            return Height;
        else
            return _compactHeight;
    }

    public void SetCollapsedHeight(double value)
    {
        if (IsCompact())
            Height = value;
        else
            _compactHeight = value;
    }

    public float GetExpandedMinHeight()
    {
        return 60f;
    }

    public float GetCompactMinHeight()
    {
        return 20f;
    }

    [Command("view.onscreenKeyboard")]
    void OnShowOnScreenKeyboard()
    {
        Gone = false;
        TakeFocus();
    }

    [Command("view.hideOnscreenKeyboard")]
    void OnHideOnScreenKeyboard()
    {
        // Hiding also leaves capture mode, which the toolbar's help button switches on and off.
        Gone = true;
        AppHost.Shell.ExitCaptureMode();
    }

    [Command("view.toggleOnscreenKeyboard")]
    void OnToggleOnscreenKeyboard()
    {
        if (Gone)
            OnShowOnScreenKeyboard();
        else
            OnHideOnScreenKeyboard();
    }

    [Command("view.compactOnscreenKeyboard")]
    void OnCompactOnScreenKeyboard()
    {
        SetCompact(!IsCompact());
    }

    [CommandState("view.compactOnscreenKeyboard")]
    CommandState OnCompactOnScreenKeyboardState()
    {
        return (IsCompact()) ? CommandState.Checked : CommandState.Default;
    }

    [Command("edit.KeyRanges")]
    void OnToggleKeyRanges()
    {
        SetKeyRangesVisible(!AreKeyRangesVisible());
    }

    /// <summary>
    /// The command is deactivated while there are no key ranges. Otherwise it is checked when the
    /// ranges are visible.
    /// </summary>
    [CommandState("edit.KeyRanges")]
    CommandState OnToggleKeyRangesState()
    {
        if (_keyboard.GetItems().Count == 0)
            return CommandState.Deactivated;
        if (!AreKeyRangesVisible())
            return CommandState.Default;
        else
            return CommandState.Checked;
    }

    void OnKeyDown(int note, int velocity)
    {
        Send(MidiMessage.CreateNoteOn(GetChannel(), note, velocity, 0));
    }

    void OnSustainDown()
    {
        Send(MidiMessage.CreateControlChange(GetChannel(), 64, 127, 0));
    }

    /// <summary>
    /// Copies the keyboard's active octaves into the current song's state. Nothing is stored when
    /// no song is set.
    /// </summary>
    void OnKeyboardOctavesChanged()
    {
        if (_octaveSource == null)
            return;

        _octaveSource.GetOnscreenKeyboardState().ActiveOctaveA = _keyboard.GetActiveOctaveA();
        _octaveSource.GetOnscreenKeyboardState().ActiveOctaveB = _keyboard.GetActiveOctaveB();
    }

    /// <summary>
    /// The keyboard fills the whole toolbar view. A 20-pixel button row sits over its bottom-right
    /// corner; it holds the channel picker and the help toggle.
    /// </summary>
    sealed class KeyboardToolbar : View
    {
        public KeyboardToolbar()
        {
            Width = -1;
            Height = -1;

            _keyboard = new PianoKeyboard();
            SubViews.Add(_keyboard);

            // Create the buttons
            _buttonRow = new LinearLayout(Orientation.Horizontal)
            {
                RenderMode = RenderMode.TransparentSurface,
                Padding = new EdgeInsets(5, 0, 0, 0),
                Background = new NineSliceImage("OnScreenKeyboard.Toolbar", new EdgeInsets(10,0,0,0), 1f),
                InitSubViews = new View[]
                {
                    _btnChannel=new Button(String.Empty) { MeasurementText=Localizer.Localize("Song Map (JJ)"), Width=-2, Height=-1, Padding=new EdgeInsets(10,1,10,0), TextColor=GuiTheme.SuccessColor, TrackPopup=OnChannelDropup, TakesFocus=false },
                    _btnHelp = new Button(String.Empty) { Image = new SelectDrawable(new ImageDrawable("mi.Help", Gravity.Center), null,null, new ImageDrawable("mi.CurveDropdown.Rollover", Gravity.Center)), Width=20, Height=-1, Click=() => AppHost.Shell.SetCaptureMode(!AppHost.Shell.GetCaptureMode()), TooltipInfo=new TooltipInfo(Localizer.Localize("On-Screen Keyboard Help"), Localizer.Localize("Display help for the on-screen keyboard.")) }
                }
            };
            SubViews.Add(_buttonRow);

            UpdateChannelButton();

            // Hook up buttons
            AppHost.Shell.QuickController.AddMidiChannelChanged(UpdateChannelButton);
            AppHost.Shell.AddCaptureModeChangedHandler(UpdateHelpButton);
        }

        public PianoKeyboard GetKeyboard()
        {
            return _keyboard;
        }

        public void SetButtonRowHidden(bool hidden)
        {
            _buttonRow.Gone = hidden;
        }

        /// <summary>
        /// The button row's width comes from measuring it. For example, with bounds of 800x70 and a
        /// measured width of 150, the frame is (650, 50, 150, 20).
        /// </summary>
        protected override void OnBoundsChanged()
        {
            base.OnBoundsChanged();
            _keyboard.Frame = Bounds;
            var size = _buttonRow.Measure(0, 20);
            _buttonRow.Frame = new Rectangle(Bounds.Width - size.Width, Bounds.Height - 20, size.Width, 20);
        }

        /// <summary>
        /// Lists channels 0..15, labeled one-based, and preselects the current channel. Choosing
        /// one calls SetMidiChannel2. Returns true.
        /// </summary>
        bool OnChannelDropup()
        {
            var popup = new PopupListSelector<int>();
            popup.SetItemText((channel) => String.Format(Localizer.Localize("Channel {0}"), channel + 1));
            popup.SetItemAction((channel) => AppHost.Shell.QuickController.SetMidiChannel2(channel));
            popup.SetSelectedIndex(AppHost.Shell.QuickController.GetMidiChannel());
            popup.AddItems(Enumerable.Range(0, 16));
            popup.SetFilterText(Localizer.Localize("MIDI Channel"));
            popup.ShowPopup(_btnChannel, Gravity.Top);
            return true;
        }

        /// <summary>
        /// Shows the channel one-based. It is refreshed through the channel-changed handler hooked
        /// in the constructor.
        /// </summary>
        void UpdateChannelButton()
        {
            _btnChannel.Text = String.Format(Localizer.Localize("SM {0}"), AppHost.Shell.QuickController.GetMidiChannel() + 1);
        }

        void UpdateHelpButton()
        {
            _btnHelp.StateChecked = AppHost.Shell.GetCaptureMode();
        }

        PianoKeyboard _keyboard;
        LinearLayout _buttonRow;
        Button _btnChannel;
        Button _btnHelp;
    }

    CommandDispatcher _commandDispatcher;
    SongProject _octaveSource;
    MidiSender _midiSender;
    NativeWindowItem _inputPort;
    EndpointNode _endpoint;
    KeyboardToolbar _toolbar;
    PianoKeyboard _keyboard;
    /// <summary>
    /// The default of 70 matches the initial Height set in the constructor. 30 is the starting
    /// compact height.
    /// </summary>
    double _expandedHeight = 70;
    double _compactHeight = 30;
}
