/*
 * Builds the horizontal transport toolbar. On the left sit the record, play, pause and stop
 * buttons and the song picker, a TransportBar side panel sits in the middle, and on the right sit
 * tap tempo, input levels, console, gain sliders, level meters, activity icons and the stage mode
 * and metronome toggles. The constructor creates every control and nests them into layouts. It
 * then subscribes to the host's audio engine, document and autosave events, so the handlers below
 * can restate checked and disabled states, slider values and the song label whenever the engine or
 * the song changes. The gain sliders write to the engine's master gains, and the engine's gain
 * handlers write the values back. The right toolbar's width decides which of its panels stay
 * visible, and this is recomputed on every bounds change.
 */
using Cantabile.Core;
using GuiKit;
using GuiKit.Composited;
using System;
using System.Collections.Generic;

sealed class TransportBar2 : LinearLayout {
    /// <summary>
    /// Idle metronome image. The running handler registered in the constructor swaps it for
    /// metronomeRunningImage and restores it when the metronome stops.
    /// </summary>
    SelectDrawable metronomeImage;
    SelectDrawable metronomeRunningImage;
    CommandButton buttonAutoRecord;
    CommandButton buttonPlay;
    CommandButton buttonPause;
    CommandButton buttonStop;
    /// <summary>
    /// Holds the stage mode and metronome toggles. OnBoundsChanged hides it at a narrower threshold
    /// than the meter and activity panels.
    /// </summary>
    LinearLayout mButtonPanel;
    CommandButton toggleStageMode;
    CommandButton toggleMetronome;
    CommandButton toggleMonitor;
    CommandButton buttonTapTempo;
    ValueSlider outputGainSlider;
    ValueSlider inputGainSlider;
    LevelMeter inputMeter;
    LevelMeter outputMeter;
    AnimatedIconView inputActivity;
    AnimatedIconView outputActivity;
    /// <summary>
    /// Side panel placed between the two toolbars with a fixed width of 390. It is created once and
    /// handed out by GetSidePanel.
    /// </summary>
    TransportBar mSidePanel;
    /// <summary>
    /// Shows the current session item of the current song, or "No Song". Clicking it opens
    /// ShowItemPicker.
    /// </summary>
    MenuButton songName;
    LinearLayout mLeftToolbar;
    LinearLayout mRightToolbar;
    /// <summary>
    /// mMarginLeft holds the level meters and mMarginRight the activity icons. Both are hidden
    /// together whenever the right toolbar is narrower than displayModeWidth.
    /// </summary>
    LinearLayout mMarginLeft;
    LinearLayout mMarginRight;
    /// <summary>
    /// Natural width of the right toolbar with every panel shown, measured once in the constructor.
    /// Below this width the meters and activity icons are hidden.
    /// </summary>
    double displayModeWidth;
    /// <summary>
    /// Natural height of the button panel plus 5. Together with 80, it is subtracted from
    /// displayModeWidth to give the narrower threshold at which the button panel itself is hidden.
    /// </summary>
    double displayModeHeight;

    // Constructor
    public TransportBar2 () : 
    base(Orientation.Horizontal) {
        // Both metronome drawables are built once and kept in fields, so the running handler can
        // swap between them without creating new images.
        metronomeImage = new SelectDrawable(
            new ImageDrawable ("Cantabile.Resources.metronome-hover.png", Gravity.Fill),
            new ImageDrawable ("Cantabile.Resources.metronome-active.png", Gravity.Fill),
            null,
            new ImageDrawable ("Cantabile.Resources.metronome-audible.png", Gravity.Fill),
            new ImageDrawable ("Cantabile.Resources.metronome-audible-hover.png", Gravity.Fill),
            null, null, null, null);
        metronomeRunningImage = new SelectDrawable(
            new ImageDrawable ("Cantabile.Resources.metronome-running.png", Gravity.Fill),
            new ImageDrawable ("Cantabile.Resources.metronome-running-active.png", Gravity.Fill),
            null, null, null, null, null, null, null);

        Width = -1;
        Height = -2;
        Background = new Gradient (GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true);
        Gravity = GuiKit.Gravity.Center;
        Padding = new EdgeInsets (0, 7, 0, 7);
        this.AutomationGroup = true;
        this.AutomationId = "transportControl";

        // Control buttons
        buttonAutoRecord = new RecordIndicatorButton()
        {
            Gone = !AppInfo.HasEdition(FeatureFlag.Recorder),
            label = RecorderBindings.DisplayName,
            Tag = new IndexSelection(new int[] { 0, 1 }),
        };

        // Play, pause and stop are bound to Transport commands by name. Their checked and disabled
        // states are not set here but in OnTransportStateChanged, which the constructor calls once
        // at the end.
        buttonPlay = new CommandButton("Transport.Play")
        {
            AutomationId = "play",
            AccessibilityText = "Start",
        };
        buttonPlay.SetFullImage("Cantabile.Resources.iconPlay.png");
        buttonPlay.TooltipInfo = new TooltipInfo(Localizer.Localize("Start"), Localizer.Localize("Start playback"));
        buttonPlay.label = TransportBindings.groupName;
        buttonPlay.Tag = new IndexSelection(new int[] { 0, 3 });

        buttonPause = new CommandButton("Transport.Pause")
        {
            AutomationId = "pause",
            AccessibilityText = "Pause",
        };
        buttonPause.SetFullImage("Cantabile.Resources.iconPause.png");
        buttonPause.TooltipInfo = new TooltipInfo(Localizer.Localize("Pause"), Localizer.Localize("Pause playback"));
        buttonPause.label = TransportBindings.groupName;
        buttonPause.Tag = new IndexSelection(new int[] { 1, 3 });

        buttonStop = new CommandButton("Transport.Stop")
        {
            AutomationId = "stop",
            AccessibilityText = "Stop",
        };
        buttonStop.SetBasicImage("Cantabile.Resources.iconStop.png");
        buttonStop.TooltipInfo = new TooltipInfo(Localizer.Localize("Stop"), Localizer.Localize("Stop playback"));
        buttonStop.label = TransportBindings.groupName;
        buttonStop.Tag = new IndexSelection(new int[] { 2, 4 });

        // Marked Gone when the States feature is absent, but still created, so
        // UpdateSongAndBeatLabels can set its text without a null check. The initial "No Song"
        // stays until a document switch or a session change refreshes it.
        songName = new StaticLabel("No Song")
        {
            AutomationId = "songName",
            AccessibilityText = "Song",
            Width = -1,
            TrackPopup = ShowItemPicker,
            Gone = !AppInfo.HasEdition(FeatureFlag.States),
            TooltipInfo = new TooltipInfo(Localizer.Localize("Song"), Localizer.Localize("Choose from the list")),
        };

        // The tap tempo button has no bound command; clicks go through ModeToggleButton.OnClick
        // instead.
        buttonTapTempo = new ModeToggleButton
        {
            AutomationId = "tapTempo",
            AccessibilityText = "Tap Tempo",
            TooltipInfo = new TooltipInfo(Localizer.Localize("Tap Tempo"), Localizer.Localize("Tap repeatedly to set the tempo")),
            label = "Tempo",
            Tag = new IndexSelection(new int[] { 11, 17, 18 }),
        };

        // Kept as a local because nothing after construction needs to reach this button.
        var buttonShowInput = new CommandButton("View.ShowInputLevels")
        {
            AutomationId = "showInput",
            AccessibilityText = "Input Levels",
        };
        buttonShowInput.SetBasicImage("Cantabile.Resources.input-levels.png");
        buttonShowInput.TooltipInfo = new TooltipInfo(Localizer.Localize("Input Levels"), Localizer.Localize("Show the input levels"));
        buttonShowInput.label = "View";
        buttonShowInput.Tag = new IndexSelection(new int[] { 16 });

        toggleMonitor = new CommandButton("View.ToggleConsole")
        {
            Image = new SelectDrawable(
                new ImageDrawable ("Cantabile.Resources.iconltr512-iconconsole.png", Gravity.Fill),
                new ImageDrawable ("Cantabile.Resources.iconltr512-iconconsolehover.png", Gravity.Fill),
                null,
                new ImageDrawable ("Cantabile.Resources.iconltr512-iconconsoleactive.png", Gravity.Fill),
                new ImageDrawable ("Cantabile.Resources.iconltr512-iconconsoleactivehoverpressed.png", Gravity.Fill),
                null,
                null, null, null
            ),
            AccessibilityText = Localizer.Localize("Console"),
            Gone = !AppInfo.HasEdition(FeatureFlag.ConsoleWindow),
            TooltipInfo = new TooltipInfo(Localizer.Localize("Console"), Localizer.Localize("Show the console")),
            label = "View",
            Tag = new IndexSelection(new int[] { 0 }),
        };

        inputGainSlider = new ValueSlider
        {
            AutomationId = "inputGain",
        };
        inputGainSlider.SetLabel(Localizer.Localize("In"));
        inputGainSlider.ID = 8;
        inputGainSlider.TakesFocus = true;
        // Each slider change is cast to float and written straight to the engine's master input
        // gain. The input gain handler registered later pushes engine-side changes back with
        // TrySetValue.
        inputGainSlider.ValueChanged = a => HostController.GetInstance().GetAudioEngine().MasterInputGain = (float)a;
        inputGainSlider.TooltipInfo = new TooltipInfo(Localizer.Localize("Input Gain"), Localizer.Localize("Master input gain"));
        inputGainSlider.SetMetaDataValue("dB");
        inputGainSlider.Tag = new IndexSelection(new int[] { 1 });

        outputGainSlider = new ValueSlider
        {
            AutomationId = "outputGain",
        };
        outputGainSlider.SetLabel(Localizer.Localize("Out"));
        outputGainSlider.ID = 7;
        outputGainSlider.TakesFocus = true;
        // Same round trip as the input slider, except that engine-side output gain changes come
        // back through OnMasterOutputGainChanged.
        outputGainSlider.ValueChanged = a => HostController.GetInstance().GetAudioEngine().MasterOutputGain = (float)a;
        outputGainSlider.TooltipInfo = new TooltipInfo(Localizer.Localize("Master Output"), Localizer.Localize("Master output gain"));
        outputGainSlider.SetMetaDataValue("dB");
        outputGainSlider.Tag = new IndexSelection(new int[] { 0 });

        inputMeter = new LevelMeter
        {
            AutomationId = "inputLevels",
            AccessibilityText = Localizer.Localize("Input Levels"),
        };
        // Meters and activity icons are wired to engine-provided sources once here. No other
        // method of this class touches them again.
        inputMeter.SetLevelProvider(HostController.GetInstance().GetAudioEngine().GetAudioInputMeters());

        outputMeter = new LevelMeter
        {
            AutomationId = "outputLevels",
            AccessibilityText = Localizer.Localize("Output Levels"),
        };
        outputMeter.SetLevelProvider(HostController.GetInstance().GetAudioEngine().GetAudioOutputMeters());

        inputActivity = new AnimatedIconView
        {
            AutomationId = "inputActivity",
            AccessibilityText = Localizer.Localize("Input Activity"),
        };
        inputActivity.SetIsActive(HostController.GetInstance().GetAudioEngine().HasActiveInputs);

        outputActivity = new AnimatedIconView
        {
            AutomationId = "outputActivity",
            AccessibilityText = Localizer.Localize("Output Activity"),
        };
        outputActivity.SetIsActive(HostController.GetInstance().GetAudioEngine().HasActiveOutputs);

        toggleStageMode = new CommandButton("View.ToggleStageMode")
        {
            AutomationId = "toggleStageMode",
            AccessibilityText = "Stage Mode",
        };
        toggleStageMode.SetBasicImage("Cantabile.Resources.iconOff.png");
        toggleStageMode.TooltipInfo = new TooltipInfo(Localizer.Localize("Stage Mode"), Localizer.Localize("Switch to stage mode"));
        toggleStageMode.label = SurfaceBindings.ContextKey;
        toggleStageMode.Tag = new IndexSelection(new int[] { 2 });

        // Starts with the idle metronome image, which the metronome-running handler swaps later.
        // Its checked state is set by MetronomeStateChanged.
        toggleMetronome = new CommandButton("Metronome.Toggle")
        {
            Image = metronomeImage,
            AutomationId = "toggleMetronome",
            AccessibilityText = Localizer.Localize("Metronome"),
            TooltipInfo = new TooltipInfo(Localizer.Localize("Metronome"), Localizer.Localize("Turn the metronome on or off")),
            label = SurfaceBindings.ContextKey,
            Tag = new IndexSelection(new int[] { 1 }),
        };

        // Construct Sub Views
        InitSubViews = new View[]
        {
            mLeftToolbar = new LinearLayout(Orientation.Horizontal)
            {
                RenderMode = RenderMode.Compositer,
                Height = 50,
                Gravity = GuiKit.Gravity.Center,
                Spacing = 2,
                Padding = new EdgeInsets(10, 0, 10, 0),
                InitSubViews = new View[]
                {
                    buttonAutoRecord,
                    buttonPlay,
                    buttonPause,
                    buttonStop,
                    songName,
                }
            },

            mSidePanel = new TransportBar {  Width=390 },

            mRightToolbar = new LinearLayout (Orientation.Horizontal)
            {
                RenderMode = RenderMode.Compositer,
                Height = 50,
                Tag = 1,
                Gravity = GuiKit.Gravity.Center,
                Spacing = 2,
                Padding = new EdgeInsets(10, 0, 0, 0),
                InitSubViews = new View[] 
                {
                    buttonTapTempo,
                    buttonShowInput,
                    toggleMonitor,

                    new LinearLayout(Orientation.Horizontal)
                    {
                        Width=-1, Height=-1, Gravity = Gravity.Fill,
                        InitSubViews = new View[]
                        {
                            new LinearLayout(Orientation.Vertical) {
                                // The gain sliders, meters and activity icons sit side by side in
                                // one horizontal row, and only the meter and activity columns are
                                // ever hidden.
                                Width=-2, Height=-2,
                                Spacing = 4,
                                InitSubViews = new View[]
                                {
                                    inputGainSlider,
                                    outputGainSlider,
                                }
                            },

                            mMarginLeft = new LinearLayout (Orientation.Vertical)
                            {
                                Width = -2, Height = -2,
                                Spacing = 9,
                                InitSubViews = new View[] 
                                {
                                    inputMeter,
                                    outputMeter,
                                }
                            },

                            mMarginRight = new LinearLayout (Orientation.Vertical)
                            {
                                Width = -2, Height = -2,
                                Spacing = 6,
                                MarginLeft = 3,
                                InitSubViews = new View[] 
                                {
                                    inputActivity,
                                    outputActivity,
                                }
                            }
                        }
                    },

                    mButtonPanel = new LinearLayout(Orientation.Horizontal) {
                        Width=-2, Gravity = Gravity.Right,
                        InitSubViews = new View[] 
                        {
                            toggleStageMode,
                            toggleMetronome,
                        }
                    }
                }
            }
        };

        outputGainSlider.SetKind(SliderMode.Gain);
        inputGainSlider.SetKind(SliderMode.Gain);

        // Measured with unlimited space while every panel is still visible, so the value is the
        // full width needed to show meters and activity icons. Measuring after hiding them would
        // make the threshold ignore the very panels it guards.
        displayModeWidth = mRightToolbar.Measure(double.MaxValue, double.MaxValue).Width;

        // Hide / show panels in toolbar based on width of the toolbar
        mMarginLeft.Gone = true;
        mMarginRight.Gone = true;
        // The two margin panels are hidden just before this measurement. The button panel's
        // natural height plus 5 becomes displayModeHeight.
        displayModeHeight = mButtonPanel.Measure(double.MaxValue, double.MaxValue).Height + 5;
        // Applies the same three rules as OnBoundsChanged once up front. Example: with
        // displayModeWidth 600 and displayModeHeight 45, a 550-wide toolbar hides the meters and
        // activity icons but keeps the button panel, whose threshold is 600 - 80 - 45 = 475.
        mMarginLeft.Gone = mRightToolbar.Bounds.Width < displayModeWidth;
        mMarginRight.Gone = mRightToolbar.Bounds.Width < displayModeWidth;
        mButtonPanel.Gone = mRightToolbar.Bounds.Width < displayModeWidth - 80 - displayModeHeight;
        // From here on, each resize of the right toolbar reruns the same comparisons in
        // OnBoundsChanged.
        mRightToolbar.BoundsChanged += OnBoundsChanged;

        // Listen for changes to settings that affect us
        HostController.GetInstance().GetAudioEngine().AddMasterOutputGainHandler(OnMasterOutputGainChanged);
        // Engine-side input gain changes are pushed back into the slider through TrySetValue. The
        // output side does the same through OnMasterOutputGainChanged.
        HostController.GetInstance().GetAudioEngine().AddMasterInputGainHandler(() => inputGainSlider.TrySetValue(HostController.GetInstance().GetAudioEngine().MasterInputGain));
        HostController.GetInstance().GetAudioEngine().AddMetronomeChangedHandler(MetronomeStateChanged);
        // Transport state changes and transport availability changes both end in
        // OnTransportStateChanged, which recomputes all four transport buttons from scratch.
        HostController.GetInstance().GetAudioEngine().AddTransportChangedHandler(() => OnTransportStateChanged());
        HostController.GetInstance().GetAudioEngine().AddActiveTransportChangedHandler(OnTransportAvailabilityChanged);
        // While the metronome runs, the button shows metronomeRunningImage and is explicitly
        // updated. When it stops, the idle image is put back.
        HostController.GetInstance().GetAudioEngine().AddMetronomeRunningChanged(running => {
                if (running)
                {
                    toggleMetronome.Image = metronomeRunningImage;
                    toggleMetronome.Update();
                }
                else
                    toggleMetronome.Image = metronomeImage;
        });

        // Document switches move the session-change subscription to the new song. Recording
        // changes update the record button's checked state.
        HostController.GetInstance().AddDocumentSwitchedHandler(OnDocumentSwitched);
        HostController.GetInstance().GetAutosaveService().AddCurrentRecordingChangedHandler(OnRecordingChanged);

        // Runs the transport and gain updates once, so the buttons and sliders match the engine at
        // once rather than after the first change event.
        OnTransportStateChanged();

        outputGainSlider.TrySetValue(HostController.GetInstance().GetAudioEngine().MasterOutputGain);
        inputGainSlider.TrySetValue(HostController.GetInstance().GetAudioEngine().MasterInputGain);
    }

    /// <summary>
    /// Intercepts key-down events before child views see them: Up focuses the input gain slider,
    /// Down the output gain slider, and Tab toggles between the two. These keys are consumed by
    /// returning true. Any other key or event kind goes to the base handler.
    /// </summary>
    protected override bool OnPreviewKeyEvent(View sender, Key e)
    {
        if (e.EventKind == KeyEventKind.KeyDown)
        {
            switch (e.KeyCode)
            {
                case 38: /* Up */ inputGainSlider.TakeFocus(); return true;
                case 40: /* Down */ outputGainSlider.TakeFocus(); return true;

                case 9 /* Tab */:
                    // If neither slider has focus, Tab moves focus to the input slider first.
                    if (inputGainSlider.HasFocus)
                        outputGainSlider.TakeFocus();
                    else
                        inputGainSlider.TakeFocus();
                    return true;

            }
        }

        return base.OnPreviewKeyEvent(sender, e);
    }

    public void SetMonitorChecked(bool value)
    {
        // Lets the owner set the console toggle's checked state. Nothing in this class sets it
        // otherwise.
        toggleMonitor.StateChecked = value;
    }

    void UpdateSongAndBeatLabels()
    {
        // Falls back to "No Song" when there is no song or the song's session controller has no
        // current item. It runs on each document switch and on each change of the subscribed
        // session controller.
        var song = HostController.GetInstance().GetCurrentSong();
        if (song == null || song.GetSessionController().GetCurrent() == null)
            songName.Text = "No Song";
        else
            songName.Text = song.GetSessionController().GetCurrent().GetDisplayName();
    }

    void OnTransportStateChanged()
    {
        // Fetches the transport once and derives every state from it. Play and pause are checked
        // only when a transport exists and reports Playing or Paused, so a null transport or any
        // other state clears both. Play, pause and stop are disabled unless the transport exists
        // and its bridge is attached. Record is disabled only when there is no transport at all,
        // so a detached bridge leaves it enabled.
        var xportState = HostController.GetInstance().GetAudioEngine().GetTransport();
        bool enableTransport = xportState != null && xportState.IsBridgeAttached();

        buttonPlay.StateChecked = xportState != null && xportState.GetTransportState() == TransportState.Playing;
        buttonPause.StateChecked = xportState != null && xportState.GetTransportState() == TransportState.Paused;
        buttonPlay.StateDisabled = !enableTransport;
        buttonPause.StateDisabled = !enableTransport;
        buttonStop.StateDisabled = !enableTransport;
        buttonAutoRecord.StateDisabled = xportState == null;
    }

    /// <summary>
    /// Opens a searchable popup under the song label that lists the current song's tracks, with the
    /// current session item preselected. Picking an item makes it current in the session
    /// controller. Returns false without showing anything when there is no song, and true
    /// otherwise.
    /// </summary>
    public bool ShowItemPicker()
    {
        var song = HostController.GetInstance().GetCurrentSong();
        if (song == null)
            return false;

        var picker = new PopupListSelector<IViewModel>();
        picker.SetItemText(item => item.GetDisplayName());
        picker.SetItemAction(item => song.GetSessionController().SetCurrent(item));
        picker.AddItems(song.EnumerateTracks());
        picker.SelectItem(song.GetSessionController().GetCurrent());
        picker.SetFilterText(Localizer.Localize("Search"));
        picker.ShowPopup(songName, Gravity.Bottom);

        return true;
    }

    public TransportBar GetSidePanel()
    {
        // Returns the side panel created in the constructor; the field is never reassigned.
        return mSidePanel;
    }

    public override bool TakeFocus()
    {
        // Focus requests for the bar are redirected to the output gain slider.
        outputGainSlider.TakeFocus();
        return false;
    }

    void OnMasterOutputGainChanged()
    {
        outputGainSlider.TrySetValue(HostController.GetInstance().GetAudioEngine().MasterOutputGain);
    }

    void MetronomeStateChanged()
    {
        // Sets only the checked state, from whether the metronome is enabled. The image is handled
        // separately by the running handler in the constructor.
        toggleMetronome.StateChecked = HostController.GetInstance().GetAudioEngine().IsMetronomeEnabled();
    }

    void OnTransportAvailabilityChanged()
    {
        // Availability changes need the same recomputation as state changes, because enablement
        // depends on whether a transport exists and its bridge is attached.
        OnTransportStateChanged();
    }

    void OnDocumentSwitched(SongProject previous)
    {
        // Removes the label handler from the previous song's session controller before adding it
        // to the current song's, so only the active song's session changes reach the label. Either
        // song may be null; with no current song nothing is subscribed and the label shows "No
        // Song".
        if (previous != null)
            previous.GetSessionController().RemoveChanged(UpdateSongAndBeatLabels);

        // Listen
        if (HostController.GetInstance().GetCurrentSong() != null)
            HostController.GetInstance().GetCurrentSong().GetSessionController().AddChanged(UpdateSongAndBeatLabels);

        // Update
        UpdateSongAndBeatLabels();
    }

    void OnRecordingChanged()
    {
        // Mirrors the autosave service's recording flag onto the record button's checked state.
        buttonAutoRecord.StateChecked = HostController.GetInstance().GetAutosaveService().IsRecording();
    }

    void OnBoundsChanged()
    {
        // As the toolbar narrows, the meters and activity icons go first, below displayModeWidth.
        // The stage mode and metronome panel goes later, below displayModeWidth - 80 -
        // displayModeHeight.
        mMarginLeft.Gone = mRightToolbar.Bounds.Width < displayModeWidth;
        mMarginRight.Gone = mRightToolbar.Bounds.Width < displayModeWidth;
        mButtonPanel.Gone = mRightToolbar.Bounds.Width < displayModeWidth - 80 - displayModeHeight;
    }

    /// <summary>
    /// Tap tempo button that flashes on beats. The shell's shared TempoFlash controller drives its
    /// background, each click registers a tap, and its context menu offers tempo commands.
    /// </summary>
    sealed class ModeToggleButton : CommandButton
    {
        TempoFlashController mFlash;
        IDrawable mBeatImage;
        IDrawable mDownbeatImage;
        Menu mContextMenu;

        /// <summary>
        /// Passes a null command because clicks are handled by OnClick. It subscribes to the
        /// shell's TempoFlash controller, whose state changes call UpdateFlash.
        /// </summary>
        public ModeToggleButton() : base(null)
        {
            SetBasicImage("Cantabile.Resources.tap-tempo.png");
            mBeatImage = new NineSliceImage("Cantabile.Resources.eclipse.png", new EdgeInsets(3), 1f);
            mDownbeatImage = new NineSliceImage("Cantabile.Resources.eclipseActive.png", new EdgeInsets(3), 1f);
            mFlash = AppHost.Shell.TempoFlash;
            mFlash.AddStateChanged(UpdateFlash);
        }

        public override void OnClick()
        {
            AppHost.Shell.TempoFlash.ApplyTapTempo();
        }

        void UpdateFlash()
        {
            // Maps the flash state to a background: None clears it, Beat shows mBeatImage and
            // Downbeat shows mDownbeatImage. Any other state leaves the current background
            // unchanged.
            switch (mFlash.GetFlashState())
            {
                case TempoFlashController.FlashState.None:
                    Background = null;
                    break;

                case TempoFlashController.FlashState.Beat:
                    Background = mBeatImage;
                    break;

                case TempoFlashController.FlashState.Downbeat:
                    Background = mDownbeatImage;
                    break;
            }
        }

        public override void OnContextMenu(PointerKind kind, View source, Vector? position)
        {
            // The menu is built on first use and reused afterwards.
            if (mContextMenu == null)
            {
                mContextMenu = new Menu((string)null)
                {
                    InitItems = new MenuBase[]
                    {
                        new MenuItem(Localizer.Localize("Tap Tempo"), "Tempo.Tap"),
                        new MenuItem(Localizer.Localize("Tempo Settings"), "Tempo.Settings"),
                        new MenuSeparator(),
                        new PluginsMenuItem(),
                    },
                };
            }

            // When no pointer position is supplied, the menu opens at the centre of the button's
            // bounds.
            TrackPopupMenu(mContextMenu, position.HasValue ? position.GetValueOrDefault() : Bounds.Center, kind);
        }
    }

    /// <summary>
    /// Record button with a small auto-record indicator overlaid as a child view. The indicator's
    /// image follows the autosave service's auto-record flag.
    /// </summary>
    sealed class RecordIndicatorButton : CommandButton
    {
        Menu mContextMenu;
        View mAutoRecordIndicator;
        ImageDrawable mAutoRecordOffImage;
        ImageDrawable mAutoRecordOnImage;

        /// <summary>
        /// Bound to the Recorder.Record command, so plain clicks go through the command rather than
        /// an override here.
        /// </summary>
        public RecordIndicatorButton() : base("Recorder.Record")
        {
            AutomationId = "record";
            AccessibilityText = "Record";
            MarginRight = 3;
            SetFullImage("Cantabile.Resources.iconRecord.png");
            mAutoRecordOffImage = new ImageDrawable("Cantabile.Resources.autoRecordOff.png", Gravity.Fill);
            mAutoRecordOnImage = new ImageDrawable("Cantabile.Resources.autoRecordOn.png", Gravity.Fill);
            // The indicator is a plain child view, hidden from automation and drawn on its own
            // layer, starting with the off image.
            mAutoRecordIndicator = new View();
            mAutoRecordIndicator.AutomationHidden = true;
            mAutoRecordIndicator.Background = mAutoRecordOffImage;
            mAutoRecordIndicator.RenderMode = RenderMode.Layer;
            ((ICollection<View>)SubViews).Add(mAutoRecordIndicator);
            _ = mAutoRecordOnImage.PointSize;
            // Placed as a 14 by 14 square offset from the button's width and height at this point
            // in construction.
            mAutoRecordIndicator.Frame = new Rectangle(Width - 13, Height - 22, 14, 14);
            // From here on, each auto-record change calls UpdateAutoRecordIndicator.
            HostController.GetInstance().GetAutosaveService().AddAutoRecordChangedHandler(UpdateAutoRecordIndicator);
            TooltipInfo = new TooltipInfo(Localizer.Localize("Record"), Localizer.Localize("Start or stop recording"));
        }

        public override void OnContextMenu(PointerKind kind, View source, Vector? position)
        {
            // Same lazy, reused menu as the tap tempo button. Its first item toggles auto-record
            // through the Recorder.ToggleAutoRecord command.
            if (mContextMenu == null)
            {
                mContextMenu = new Menu((string)null)
                {
                    InitItems = new MenuBase[]
                    {
                        new MenuItem(Localizer.Localize("Auto Record"), "Recorder.ToggleAutoRecord"),
                        new MenuSeparator(),
                        new PluginsMenuItem(),
                    },
                };
            }

            TrackPopupMenu(mContextMenu, position.HasValue ? position.GetValueOrDefault() : Bounds.Center, kind);
        }

        public override View HitTest(PointerKind kind, Vector pt, bool hitTestAll)
        {
            // Any hit inside the button, including one on the indicator child, is reported as the
            // button itself, so pointer input never targets the child view. A miss still returns
            // null.
            var hit = base.HitTest(kind, pt, hitTestAll);
            if (hit != null)
                return this;
            return null;
        }

        void UpdateAutoRecordIndicator()
        {
            // Picks the on or off image from the current EnableAutoRecord flag each time the flag
            // changes.
            mAutoRecordIndicator.Background = HostController.GetInstance().GetAutosaveService().EnableAutoRecord ? mAutoRecordOnImage : mAutoRecordOffImage;
        }
    }
}
