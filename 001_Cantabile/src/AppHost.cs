using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Cantabile.Core;
using GuiKit;
using GuiKit.Composited;

/// <summary>
/// The main window (the shell): shows the workspace and the main menu, routes commands and
/// keyboard shortcuts to the focused views, tracks the active object and recent files, and
/// keeps the user interface settings, which persist in the host's settings file under "shell".
/// </summary>
public sealed class AppHost : Window, Application.ICloseListener
{
    public const string DefaultUpdateUrl = "http://localhost/";
    const string SettingsKey = "shell";

    public static AppHost Shell { get; private set; }

    static ProgressDialog s_busyDialog;

    readonly CommandDispatcher _dispatcher;
    readonly CommandRouter _router;
    readonly List<Action> _beforeSave = new List<Action>();
    readonly TempoFlashController _tempoFlash = new TempoFlashController();
    readonly SongFollower _songFollower = new SongFollower();
    bool _settingsApplied;
    bool _restartRequired;
    bool _shuttingDown;
    bool _captureMode;
    bool _traceVisible;
    object _activeObject;
    Action _activeObjectChanged;
    Action _selectionChanged;
    Action _captureModeChanged;
    // Song view switches offered as binding points (ScrollBindings).
    bool _auto, _transposeShown, _layoutShown, _internalShown, _dawShown, _presetShown, _detailsShown, _scrollLock, _notesShown;
    int _overlay;

    [Configurable("layout", IsRequired = true)]
    readonly WindowLayoutSettings _layout = new WindowLayoutSettings(!AppInfo.HasEdition(FeatureFlag.LiveElite));

    [Configurable("midiOutput", IsRequired = true)]
    readonly MidiOutputSettings _midiOutput = new MidiOutputSettings();

    [Configurable("quickController", IsRequired = true)]
    readonly QuickController _quickController;

    [Configurable("recentSongs")]
    List<string> _recentSongs = new List<string>();

    [Configurable("recentSetLists")]
    List<string> _recentSetLists = new List<string>();

    static AppHost()
    {
        ApplyDisplaySettings();
        InitializeTheme();
    }

    public AppHost()
    {
        Shell = this;
        var host = HostController.GetInstance();

        _dispatcher = new CommandDispatcher(this);
        _router = new CommandRouter(this);
        _quickController = new QuickController(host.GetAudioEngine().GetTimingProbe().GetContext());
        ShortcutKeys = new DefaultShortcutKeys();
        ExternalTools = new List<ExternalCommand>();
        AutoScrollSetList = AutoScrollBehaviour.NearMiddle;
        AutoScrollSongParts = AutoScrollBehaviour.NearMiddle;
        AutoScrollRackStates = AutoScrollBehaviour.NearMiddle;
        EnableTooltips = true;
        EnableOpenGLRendering = true;
        MainWindowScale = 1.0;
        FormsScale = 1.0;
        DpiMode = SystemMetrics.DpiMode;
        UpdateUrl = DefaultUpdateUrl;

        // Actions the host queues (from any thread) run later on the UI thread.
        host.ProcessRequested = () => UiDispatcher.BeginInvoke(host.ProcessPendingActions);
        // Errors the host meets (failed loads and saves) are shown to the user.
        host.ErrorReported = MessageBox.Error;
        // Key bindings name their key as the hot-key field writes it; the shortcut token numbers it.
        host.NameToIndexResolver = ShortcutKey.ParseKeyToToken;
        // A song or state the user asks for is named in the notification popup and loaded when it
        // closes; a later request replaces it and keeps the popup open.
        host.FileRequested = (title, name) => NotificationPopup.Show(title, name, host.InvokeDeferredAction);
        // The metronome's flash switches (MetronomeController) reach the shell's tempo flash.
        host.ControllerLink = _tempoFlash;
        // The object the panels work on is the host's selected item; a document whose trigger
        // mappings changed is shown in the property panels again.
        host.SelectedItemProvider = GetActiveObject;
        host.ItemSelected = PropertyWindowInvalidate;
        host.RegisterPersistedObject(SettingsKey, this);
        host.RegisterPersistedObject("updates", UpdateService.Instance = new UpdateService());
        host.AddSessionChangedHandler(OnSessionChanged);
        // The handler is given the song switched away from; the new one is the current song.
        host.AddDocumentSwitchedHandler(previous =>
        {
            var song = host.GetCurrentSong();
            if (song != null)
                _recentSongs.AddRecent(song.GetFilePath());
            // The main rack pane shows the new current song unless following is switched off.
            if (_songFollower.IsFollowing())
                _songFollower.ShowSong(song);
        });
        host.AddSetListSwitchedHandler(previous =>
        {
            var setList = host.GetCurrentSetList();
            if (setList != null)
                _recentSetLists.AddRecent(setList.GetFilePath());
        });

        Application.RegisterCloseListener(this);
        Window.ShortcutHandler = HandleShortcut;

        var menu = MenuFactory.CreateMainMenu();
        CommandAuth.FilterMenu(menu);
        Menu = menu;
        LevelMeter.BroadcastSource(host.GetLevelMeterCurve());
        Content = new WorkspaceLayout();
        ShortcutKeys.UpdateMenu(Menu, false);

        // Settings loaded before the shell existed are applied now; otherwise LoadSettings
        // fills them in and OnSessionChanged applies them.
        object data;
        if (host.GetSettingsData() != null && host.GetSettingsData().TryGetValue(SettingsKey, out data))
        {
            Serializer.Prepare(data, SerializeOptions.None);
            Serializer.Populate(this, data);
            OnSessionChanged();
        }
    }

    #region Settings

    /// <summary>
    /// Display settings take effect at start only: they are read from the settings file before
    /// the first window exists.
    /// </summary>
    static void ApplyDisplaySettings()
    {
        var host = HostController.GetInstance();
        var data = host == null ? null : host.GetSettingsData();
        object section;
        var shell = data != null && data.TryGetValue(SettingsKey, out section) ? section as IDictionary<string, object> : null;
        if (shell == null)
            return;

        object value;
        try
        {
            if (shell.TryGetValue("dpiMode", out value) && value != null)
                SystemMetrics.DpiMode = (DpiMode)Enum.Parse(typeof(DpiMode), value.ToString(), true);
            if (shell.TryGetValue("formsScale", out value) && value != null)
                SystemMetrics.FormsScale = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
            if (shell.TryGetValue("mainWindowScale", out value) && value != null)
                SystemMetrics.CompositedScale = Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception x) when (x is FormatException || x is ArgumentException || x is InvalidCastException || x is OverflowException)
        {
            DebugLog.Error(x.Message);
        }
    }

    /// <summary>
    /// Loads the theme pack before any view reads the theme: the "theme" setting, else the first
    /// pack found (packs are the resources GeneralOptionsPage lists; a parent pack is named the same
    /// way). Without any pack the built-in look stays and no error is shown.
    /// </summary>
    internal static bool InitializeTheme()
    {
        var host = HostController.GetInstance();
        if (host == null)
            return false;
        string pattern = StringTable2.Get(-1952125369);
        ResourcePack.PathResolver = name =>
        {
            string path;
            return name != null && host.GetAllResources(pattern).TryGetValue(name, out path) ? path : null;
        };

        var packs = host.GetAllResources(pattern).Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        object section, value;
        var shell = host.GetSettingsData() != null && host.GetSettingsData().TryGetValue(SettingsKey, out section) ? section as IDictionary<string, object> : null;
        string theme = shell != null && shell.TryGetValue("theme", out value) ? value as string : null;
        if (theme == null || !packs.Contains(theme))
            theme = packs.FirstOrDefault();
        return theme != null && GuiTheme.Initialize(theme);
    }

    void OnSessionChanged()
    {
        if (_settingsApplied)
            return;
        _settingsApplied = true;

        // Loaded settings go to the views, the formatters and the power settings, and the tools
        // marked to run at start are run.
        _layout.SaveTo(this);
        _midiOutput.ApplyToFormatters();
        ShortcutKeys.UpdateMenu(Menu, false);
        UpdateExecutionState();
        foreach (var tool in ExternalTools.Where(x => x.RunOnStartup).ToList())
            tool.Execute();
    }

    /// <summary>
    /// Registers an action run just before the settings are saved, to store state held elsewhere
    /// (such as a tool window's placement).
    /// </summary>
    public void RegisterBeforeSave(Action beforeSave)
    {
        _beforeSave.Add(beforeSave);
    }

    /// <summary>
    /// Gathers the window layout and the registered state, then saves the host settings.
    /// </summary>
    public void SaveSettings()
    {
        foreach (var action in _beforeSave.ToList())
            action();
        if (GetWorkspace() != null)
            _layout.LoadFrom(this);
        HostController.GetInstance().SaveSettings();
    }

    [Configurable("externalTools")]
    public List<ExternalCommand> ExternalTools { get; private set; }

    [Configurable("shortcutKeys")]
    List<ShortcutKey> SavedShortcutKeys
    {
        get { return ShortcutKeys.ToList(); }
        set { ShortcutKeys = new ShortcutKeys(value); }
    }

    [Configurable("dpiMode")]
    public DpiMode DpiMode { get; set; }

    [Configurable("mainWindowScale")]
    public double MainWindowScale { get; set; }

    [Configurable("formsScale")]
    public double FormsScale { get; set; }

    [Configurable("theme")]
    public string Theme { get; set; }

    [Configurable("enableOpenGLRendering")]
    public bool EnableOpenGLRendering { get; set; }

    [Configurable("enableTooltips")]
    public bool EnableTooltips { get; set; }

    [Configurable("autoSaveSongs")]
    public bool? AutoSaveSongs { get; set; }

    [Configurable("autoSaveSongsFromMidi")]
    public bool? AutoSaveSongsFromMidi { get; set; }

    [Configurable("autoSaveSongsFromSetList")]
    public bool? AutoSaveSongsFromSetList { get; set; }

    [Configurable("autoSaveSetLists")]
    public bool? AutoSaveSetLists { get; set; }

    [Configurable("processRelatedSongFiles")]
    public bool ProcessRelatedSongFiles { get; set; }

    [Configurable("lockNewStates")]
    public bool LockNewStates { get; set; }

    [Configurable("autoScrollSetList")]
    public AutoScrollBehaviour AutoScrollSetList { get; set; }

    [Configurable("autoScrollSongParts")]
    public AutoScrollBehaviour AutoScrollSongParts { get; set; }

    [Configurable("autoScrollRackStates")]
    public AutoScrollBehaviour AutoScrollRackStates { get; set; }

    [Configurable("keyboardCaptureMode")]
    public Cantabile.KeyboardCaptureMode KeyboardCaptureMode { get; set; }

    [Configurable("lastSelectedOptionsPage")]
    public string LastSelectedOptionsPage { get; set; }

    [Configurable("startupSong")]
    public StartupSongKind StartupSong { get; set; }

    [Configurable("startupSongFile")]
    public string StartupSongFile { get; set; }

    [Configurable("dontReloadSetList")]
    public bool DontReloadSetList { get; set; }

    [Configurable("promptReloadSetList")]
    public bool PromptReloadSetList { get; set; }

    [Configurable("promptBeforeExit")]
    public bool PromptBeforeExit { get; set; }

    [Configurable("escapeKeyExits")]
    public bool EscapeKeyExits { get; set; }

    /// <summary>
    /// Address of the purchase and update pages (Knowledge.UpdateUrl).
    /// </summary>
    [Configurable("updateUrl")]
    public string UpdateUrl { get; set; }

    [Configurable("showNotesEditorWindowPlacement")]
    public string ShowNotesEditorWindowPlacement { get; set; }

    [Configurable("transposeDialogPlacement")]
    public string TransposeDialogPlacement { get; set; }

    [Configurable("profilerWindowPlacement")]
    public string ProfilerWindowPlacement { get; set; }

    [Configurable("profilerWindowColumnLayout")]
    public Dictionary<string, double> ProfilerWindowColumnLayout { get; set; }

    [Configurable("profilerSidePanelWidth")]
    public double ProfilerSidePanelWidth { get; set; }

    [Configurable("pluginSelectorDialogPlacement")]
    public string PluginSelectorDialogPlacement { get; set; }

    [Configurable("pluginSelectorColumnLayout")]
    public double[] PluginSelectorColumnLayout { get; set; }

    [Configurable("midiRouteSettingsDialogPlacement")]
    public string MidiRouteSettingsDialogPlacement { get; set; }

    [Configurable("mediaPlayerDialogPlacement")]
    public string MediaPlayerDialogPlacement { get; set; }

    [Configurable("mediaPlayerColumnLayout")]
    public double[] MediaPlayerColumnLayout { get; set; }

    [Configurable("learnBindingDialogPlacement")]
    public string LearnBindingDialogPlacement { get; set; }

    bool _preventMonitorSuspend, _preventPowerSuspend;

    [Configurable("preventMonitorSuspend")]
    public bool PreventMonitorSuspend
    {
        get { return _preventMonitorSuspend; }
        set { _preventMonitorSuspend = value; UpdateExecutionState(); }
    }

    [Configurable("preventPowerSuspend")]
    public bool PreventPowerSuspend
    {
        get { return _preventPowerSuspend; }
        set { _preventPowerSuspend = value; UpdateExecutionState(); }
    }

    const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2;

    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// Keeps the system and/or the display awake while the program runs, as the settings ask.
    /// </summary>
    void UpdateExecutionState()
    {
        uint flags = ES_CONTINUOUS;
        if (_preventPowerSuspend)
            flags |= ES_SYSTEM_REQUIRED;
        if (_preventMonitorSuspend)
            flags |= ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED;
        SetThreadExecutionState(flags);
    }

    public MidiOutputSettings MidiOutput => _midiOutput;

    /// <summary>
    /// True when the display settings differ from those the program started with, which only a
    /// restart applies.
    /// </summary>
    public bool HaveDisplaySettingsChanged()
    {
        return DpiMode != SystemMetrics.DpiMode || MainWindowScale != SystemMetrics.CompositedScale || FormsScale != SystemMetrics.FormsScale;
    }

    /// <summary>
    /// Records that a changed setting needs a restart (false leaves the state as it is).
    /// </summary>
    public void NotifyRestartRequired(bool restartRequired)
    {
        if (restartRequired)
            _restartRequired = true;
    }

    public bool NeedsRestart()
    {
        return _restartRequired;
    }

    /// <summary>
    /// Starts a new instance of the program with the same arguments, then closes this one.
    /// </summary>
    public void Restart()
    {
        var args = Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(' ') ? "\"" + a + "\"" : a);
        var psi = new ProcessStartInfo(Environment.ProcessPath, string.Join(" ", args)) { UseShellExecute = false };
        if (!Application.Close())
            return;
        using (Process.Start(psi))
        {
        }
    }

    #endregion

    #region Start

    /// <summary>
    /// Runs once the main window is shown: loads the plug-in library and the background rack and
    /// starts the engine, shows the set-up wizard when the start found no settings file, then
    /// opens what the startup settings name.
    /// </summary>
    public void OnStarted(bool firstRun)
    {
        var host = HostController.GetInstance();
        host.ReloadRacks(true, false);
        if (firstRun)
            ApplicationOptionsDialog.Show(null, true);

        switch (StartupSong)
        {
            case StartupSongKind.LastSetList:
                OpenStartupSetList(_recentSetLists.FirstOrDefault());
                break;
            case StartupSongKind.SetListFile:
                OpenStartupSetList(StartupSongFile);
                break;
            case StartupSongKind.SongsFolder:
                // The song files of the songs folder, in name order, as a new set list.
                host.NewSetList();
                var setList = host.GetCurrentSetList();
                var folder = host.GetSongsFolder();
                if (setList == null || !Directory.Exists(folder))
                    break;
                foreach (var file in Directory.GetFiles(folder, StringTable2.cca(-1952089633)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    var entry = new SongEntry();
                    entry.SetSongFile(file);
                    setList.InsertSong(-1, entry);
                }
                ReloadStartupSetList();
                break;
            case StartupSongKind.EmptySetList:
                host.NewSetList();
                break;
            case StartupSongKind.EmptySong:
                host.NewSong();
                break;
            case StartupSongKind.SongFile:
                OpenFile(StartupSongFile, null);
                break;
        }
    }

    void OpenStartupSetList(string path)
    {
        if (!string.IsNullOrEmpty(path) && File.Exists(path) && HostController.GetInstance().TryOpenSetList(path))
            ReloadStartupSetList();
    }

    /// <summary>
    /// Unless switched off, the set list opened at start loads its songs from their files,
    /// starting with the first, after asking when the settings say so.
    /// </summary>
    void ReloadStartupSetList()
    {
        var setList = HostController.GetInstance().GetCurrentSetList();
        if (setList == null || DontReloadSetList || setList.GetFirstItem() == null)
            return;
        if (PromptReloadSetList && !MessageBox.PromptYesNo(Localizer.Localize("#PromptReloadSetList")))
            return;
        setList.SelectFirst(ItemActionKind.SetList, true);
    }

    #endregion

    #region Closing

    public bool IsShuttingDown()
    {
        return _shuttingDown;
    }

    bool Application.ICloseListener.CanClose()
    {
        return !PromptBeforeExit || MessageBox.PromptYesNo(Localizer.Localize("#ConfirmExit"));
    }

    void Application.ICloseListener.OnClose()
    {
        _shuttingDown = true;
        SaveSettings();
        HostController.GetInstance().Shutdown();
        SetThreadExecutionState(ES_CONTINUOUS);
    }

    [Command("File.Exit")]
    void OnFileExit()
    {
        Close();
    }

    [Command("File.New")]
    void OnFileNew()
    {
        HostController.GetInstance().NewSong();
    }

    /// <summary>
    /// A new song holding a chosen rack file (HostController.TryInsertSong, rack-import edition).
    /// </summary>
    [Command("File.NewPreUnit")]
    void OnFileNewFromRack()
    {
        var file = RackEditorView.PromptOpenRackFile();
        if (file != null)
            HostController.GetInstance().TryInsertSong(file);
    }

    /// <summary>
    /// Prompts for a song file (the file types SongSaver saves) and opens it.
    /// </summary>
    [Command("File.Open")]
    void OnFileOpen()
    {
        var dlg = new FileDialog { LoadFileTypes = new[] { Localizer.Localize(StringTable2.cca(-1952092000)), StringTable2.cca(-1952089633) }, Directory = DirectoryHelper.EnsureDirectory(HostController.GetInstance().GetSongsFolder()) };
        if (dlg.PromptOpen())
            OpenFile(dlg.FileName, null);
    }

    [Command("File.OpenLast")]
    void OnFileOpenLast()
    {
        OpenFile(_recentSongs.FirstOrDefault(), null);
    }

    /// <summary>
    /// Moves to the next or previous song of the current set list, as the remote and MIDI
    /// song selection do.
    /// </summary>
    [Command("File.OpenNext")]
    [Command("File.OpenPrevious")]
    void OnFileOpenNext(string command)
    {
        var setList = HostController.GetInstance().GetCurrentSetList();
        if (setList != null)
            setList.SelectOffset(ItemActionKind.User, string.Equals(command, "File.OpenNext", StringComparison.OrdinalIgnoreCase) ? 1 : -1, true, HostController.GetInstance().WrapAtEndOfSetList, StringTable2.cca(-1952057536));
    }

    /// <summary>
    /// The transpose button of the song's input-ports row (TrackStripView) opens the shared
    /// transpose window of the current song.
    /// </summary>
    [Command("EditTranspose")]
    void OnEditTranspose()
    {
        TransposeDialog.ShowShared();
    }

    /// <summary>
    /// The record button of the transport strip (TransportBar2) starts or stops a recording, as
    /// the recorder's binding point does; its context menu turns auto-record on or off.
    /// </summary>
    [Command("Recorder.Record")]
    void OnRecord()
    {
        var recorder = HostController.GetInstance().GetAutosaveService();
        if (recorder.IsRecording())
            recorder.StopAutoRecord();
        else
            recorder.TryStartAutoRecord();
    }

    [Command("Recorder.ToggleAutoRecord")]
    void OnToggleAutoRecord()
    {
        var recorder = HostController.GetInstance().GetAutosaveService();
        recorder.EnableAutoRecord = !recorder.EnableAutoRecord;
    }

    /// <summary>
    /// The play, pause and stop buttons of the transport strip drive the engine's transport as the
    /// transport binding points their tags name do: Play, Stop (a pause) and Rewind.
    /// </summary>
    [Command("Transport.Play")]
    void OnTransportPlay() => HostController.GetInstance().GetAudioEngine().GetTransport()?.Play();

    [Command("Transport.Pause")]
    void OnTransportPause() => HostController.GetInstance().GetAudioEngine().GetTransport()?.Stop();

    [Command("Transport.Stop")]
    void OnTransportStop() => HostController.GetInstance().GetAudioEngine().GetTransport()?.Rewind();

    // The strip's metronome button turns the current song's metronome sounds on or off, as the
    // metronome binding's Toggle point does.
    [Command("Metronome.Toggle")]
    void OnToggleMetronome()
    {
        var song = HostController.GetInstance().GetCurrentSong();
        if (song != null)
            song.Metronome.SetSoundsEnabled(!song.Metronome.GetSoundsEnabled());
    }

    // The strip's input levels button opens the side panel on its monitor tab, whose rows meter
    // the monitored ports; its console button shows or hides the trace console.
    [Command("View.ShowInputLevels")]
    void OnShowInputLevels()
    {
        SetSidePanelVisible(true);
        SetSidePanelActiveTab(SidePanelTab.Monitor);
    }

    [Command("View.ToggleConsole")]
    void OnToggleConsole() => ToggleTracePanel(false);

    // The tap tempo button's menu: a tap (as a click on the button) and the tempo settings, the
    // metronome toolbar with its tempo and time-signature presets.
    [Command("Tempo.Tap")]
    void OnTapTempo() => _tempoFlash.ApplyTapTempo();

    [Command("Tempo.Settings")]
    void OnTempoSettings() => SetMetronomeVisible(true);

    #endregion

    #region Commands and shortcuts

    public override ICommandTarget GetCommandTarget()
    {
        return _router;
    }

    /// <summary>
    /// Runs commands on the focused view or the nearest view around it that handles them, then
    /// on the workspace, then on the shell itself.
    /// </summary>
    public ICommandTarget GetCommandDispatcher() => _router;

    public ICommandTarget GetCommandRouter() => _router;

    public ICommandTarget GetCommands() => _router;

    public ICommandTarget GetCurrent() => _router;

    public ICommandTarget GetMainWindow() => _router;

    /// <summary>
    /// While true (for example while a hot key is being recorded) shortcuts do not run.
    /// </summary>
    public bool HotKeysSuspended { get; set; }

    /// <summary>
    /// Runs the shortcut for a key pressed in any window: the window's own shortcuts first,
    /// then, unless the capture mode limits them to the main window, the shell's.
    /// </summary>
    static bool HandleShortcut(Window window, Key key)
    {
        var shell = Shell;
        if (shell == null || shell.HotKeysSuspended || key.EventKind != KeyEventKind.KeyDown)
            return false;

        var sk = window.ShortcutKeys == null ? null : window.ShortcutKeys.Find(key);
        var target = window.GetCommandTarget();
        if (sk == null && window != shell && shell.KeyboardCaptureMode != Cantabile.KeyboardCaptureMode.MainWindow && !window.IsModal)
        {
            sk = shell.ShortcutKeys.Find(key);
            target = shell._router;
        }
        if (sk == null || target == null)
            return false;
        if (!CommandAuth.IsCommandAuthorized(sk.id))
            return false;

        var state = target.GetCommandState(sk.id);
        if (state == 0 || (state & CommandState.Disabled) != 0 || (state & CommandState.Hidden) != 0)
            return false;
        return target.ExecuteCommand(sk.id, null);
    }

    sealed class CommandRouter : ICommandTarget
    {
        readonly AppHost _shell;

        public CommandRouter(AppHost shell)
        {
            _shell = shell;
        }

        ICommandTarget Find(string command)
        {
            var root = _shell.Content as View;
            var view = root == null ? null : root.FocusedView ?? root;
            for (; view != null; view = view.Superview)
            {
                var provider = view as IProvideCommandTarget;
                var target = provider == null ? null : provider.GetCommandTarget(command);
                if (target != null && target.GetCommandState(command) != 0)
                    return target;
            }
            if (root is IProvideCommandTarget rootProvider)
            {
                var target = rootProvider.GetCommandTarget(command);
                if (target != null && target.GetCommandState(command) != 0)
                    return target;
            }
            return _shell._dispatcher.GetCommandState(command) != 0 ? _shell._dispatcher : null;
        }

        public CommandState GetCommandState(string command)
        {
            var target = Find(command);
            return target == null ? 0 : target.GetCommandState(command);
        }

        public string GetCommandText(string command)
        {
            var target = Find(command);
            return target == null ? null : target.GetCommandText(command);
        }

        public bool ExecuteCommand(string command, object param)
        {
            var target = Find(command);
            return target != null && target.ExecuteCommand(command, param);
        }
    }

    #endregion

    #region Views

    WorkspaceLayout GetWorkspace()
    {
        return Content as WorkspaceLayout;
    }

    /// <summary>
    /// Builds the workspace again (after an edition change), keeping the layout when asked.
    /// </summary>
    public void RebuildView(bool keepLayout)
    {
        if (keepLayout && GetWorkspace() != null)
            _layout.LoadFrom(this);
        Content = new WorkspaceLayout();
        if (keepLayout)
            _layout.SaveTo(this);
    }

    public AppHost GetInstance()
    {
        return this;
    }

    static readonly View s_noFocus = new View();

    /// <summary>
    /// The native control (such as a text field) holding the keyboard focus, or an unattached
    /// view without focus when none does.
    /// </summary>
    public View GetFocusedControl()
    {
        var root = Content as View;
        var focused = root == null ? null : root.FocusedView;
        return focused is NativeView ? focused : s_noFocus;
    }

    /// <summary>
    /// The window is compact when too narrow for the side panel and the rack editor together.
    /// </summary>
    public bool IsCompactLayout()
    {
        return ClientSize.Width < 800;
    }

    public SidePanelView GetSidePanel()
    {
        return GetWorkspace().GetInspectorPanel();
    }

    /// <summary>
    /// The show notes of the song in the main rack pane.
    /// </summary>
    public ShowNoteListView GetShowNotesView()
    {
        return GetWorkspace().GetSidebarPanel().GetMainPaneContent();
    }

    public OnscreenKeyboardView GetFilterPanel()
    {
        return GetWorkspace().GetBrowserPanel();
    }

    public QuickController QuickController => _quickController;

    public TempoFlashController TempoFlash => _tempoFlash;

    /// <summary>
    /// With hide false the trace console is shown or hidden in turn; with hide true it is
    /// closed if open.
    /// </summary>
    public void ToggleTracePanel(bool hide)
    {
        if (_traceVisible)
        {
            FreeConsole();
            _traceVisible = false;
        }
        else if (!hide)
        {
            _traceVisible = AllocConsole();
        }
        GetWorkspace().GetTrackList().SetMonitorChecked(_traceVisible);
    }

    [DllImport("kernel32.dll")]
    static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    static extern bool FreeConsole();

    /// <summary>
    /// Offers the available update, or reports that there is none.
    /// </summary>
    public void ShowUpdateStatus()
    {
        if (UpdateService.Instance.IsUpdateAvailable())
            ShowUpdateDialog();
        else
            MessageBox.Information(Localizer.Localize("#NoUpdateAvailable"));
    }

    /// <summary>
    /// The transport bar's update button: shows the update dialog.
    /// </summary>
    public void ShowUpdateDialog()
    {
        new UpdateDialog(UpdateService.Instance) { Owner = this }.DoModal();
    }

    /// <summary>
    /// The transport bar's news button: opens the latest blog post and marks it read.
    /// </summary>
    public void OpenLatestBlogPost()
    {
        Platform.OpenURL(UpdateService.Instance.GetMostRecentBlogUrl());
        UpdateService.Instance.AcknowledgeBlogUrl();
    }

    /// <summary>
    /// Leaves the quick controller's input and the keyboard help mode (false), or brings the
    /// window forward (true).
    /// </summary>
    public void SetActive(bool active)
    {
        if (active)
        {
            Activate();
            return;
        }
        _quickController.SetMode(QuickControllerAction.None);
        ExitCaptureMode();
    }

    /// <summary>
    /// Brings the window forward, or the busy dialog while a load runs.
    /// </summary>
    public new void Activate()
    {
        if (s_busyDialog != null)
            s_busyDialog.Activate();
        else
            base.Activate();
    }

    /// <summary>
    /// The progress dialog of a running load, or null.
    /// </summary>
    public static void SetBusyDialog(ProgressDialog dialog)
    {
        s_busyDialog = dialog;
    }

    #endregion

    #region Active object

    /// <summary>
    /// The object the focused panel works on (plug-in, route, rack...): the property panels
    /// follow it. Handlers run only when it changes.
    /// </summary>
    public void SetActiveObject(object activeObject)
    {
        if (_activeObject == activeObject)
            return;
        _activeObject = activeObject;
        _activeObjectChanged?.Invoke();
        _selectionChanged?.Invoke();
    }

    public void PropertyWindowInvalidate(object activeObject)
    {
        SetActiveObject(activeObject);
    }

    public object GetActiveObject()
    {
        return _activeObject;
    }

    public object GetSelectedObject()
    {
        return _activeObject;
    }

    public void AddActiveObjectChanged(Action handler)
    {
        _activeObjectChanged += handler;
    }

    public void AddSelectionListener(Action handler)
    {
        _selectionChanged += handler;
    }

    #endregion

    #region Keyboard help mode

    public bool GetCaptureMode()
    {
        return _captureMode;
    }

    public void SetCaptureMode(bool value)
    {
        if (_captureMode == value)
            return;
        _captureMode = value;
        _captureModeChanged?.Invoke();
    }

    public void ExitCaptureMode()
    {
        SetCaptureMode(false);
    }

    public void AddCaptureModeChangedHandler(Action handler)
    {
        _captureModeChanged += handler;
    }

    #endregion

    #region Recent files

    public List<string> GetRecentSongs() => _recentSongs;

    public List<string> GetRecentSetLists() => _recentSetLists;

    public List<string> GetRecentFiles() => _recentSetLists;

    /// <summary>
    /// A path in the form used to compare known files: full and without a trailing separator.
    /// </summary>
    public static string NormalizePath(string path)
    {
        return string.IsNullOrEmpty(path) ? path : Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Opens a set list (a file known as one) or a song, at the given state when not null.
    /// </summary>
    public bool OpenFile(string path, string stateName)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        if (!File.Exists(path))
        {
            MessageBox.Error(string.Format(Localizer.Localize("#FileNotFound"), path));
            _recentSongs.Remove(path);
            _recentSetLists.Remove(path);
            return false;
        }
        if (_recentSetLists.Contains(path))
            return HostController.GetInstance().TryOpenSetList(path);
        return HostController.GetInstance().OpenSong(path, stateName);
    }

    public bool OpenDocument(string path, string stateName)
    {
        return OpenFile(path, stateName);
    }

    #endregion

    #region Song view switches (binding points)

    public bool IsAuto() => _auto;
    public void SetAuto(bool value) => _auto = value;
    public bool IsTransposeShown() => _transposeShown;
    public void SetTransposeShown(bool value) => _transposeShown = value;
    public int GetOverlay() => _overlay;
    public bool IsLayoutShown() => _layoutShown;
    public void SetLayoutShown(bool value) => _layoutShown = value;
    public bool IsInternalShown() => _internalShown;
    public void SetInternalShown(bool value) => _internalShown = value;
    public bool IsDawShown() => _dawShown;
    public void SetDawShown(bool value) => _dawShown = value;
    public bool IsPresetShown() => _presetShown;
    public void SetPresetShown(bool value) => _presetShown = value;
    public bool IsDetailsShown() => _detailsShown;
    public void SetDetailsShown(bool value) => _detailsShown = value;
    public bool IsScrollLocked() => _scrollLock;
    public void SetScrollLocked(bool value) => _scrollLock = value;
    public bool IsNotesShown() => _notesShown;
    public void SetNotesShown(bool value) => _notesShown = value;

    public SongFollower GetSongFollower() => _songFollower;

    /// <summary>
    /// Whether the main rack pane follows the current song, and showing a song there.
    /// </summary>
    public sealed class SongFollower
    {
        bool _follow = true;

        public bool IsFollowing() => _follow;

        public void SetFollowing(bool follow) => _follow = follow;

        public void ShowSong(SongProject song)
        {
            var workspace = Shell == null ? null : Shell.GetWorkspace();
            if (workspace != null)
                workspace.GetSidebarPanel().SetContent(song);
        }
    }

    #endregion

    #region Window layout (WindowLayoutSettings)

    SidePanelView SidePanel => GetWorkspace().GetInspectorPanel();
    RackSplitView RackArea => GetWorkspace().GetSidebarPanel();
    OnscreenKeyboardView Keyboard => GetWorkspace().GetBrowserPanel();

    public string GetWindowPlacement() => Placement;
    public void SetWindowPlacement(string value)
    {
        if (value != null)
            Placement = value;
    }

    public bool GetSidePanelVisible() => !SidePanel.Gone;
    public void SetSidePanelVisible(bool value) => SidePanel.Gone = !value;
    public double GetSidePanelSize() => SidePanel.Width;
    public void SetSidePanelSize(double value) => SidePanel.Width = value;
    public int GetSongPanelActiveTab() => RackArea.GetMainPane().GetPanelIndex();
    public void SetSongPanelActiveTab(int value) => RackArea.GetMainPane().SetPanelIndex(value);
    public int GetRacksPanelActiveTab() => RackArea.GetZoomPane().GetPanelIndex();
    public void SetRacksPanelActiveTab(int value) => RackArea.GetZoomPane().SetPanelIndex(value);
    public bool GetRacksPanelZoomed() => RackArea.IsZoomed();
    public void SetRacksPanelZoomed(bool value) => RackArea.SetZoomed(value);
    public double GetRacksPanelSize() => RackArea.GetPaneHeight();
    public void SetRacksPanelSize(double value) => RackArea.SetPaneHeight(value);
    public SidePanelTab GetSidePanelActiveTab() => SidePanel.GetSelectedTab();
    public void SetSidePanelActiveTab(SidePanelTab value) => SidePanel.SelectTab(value);
    public double GetStateBehaviorPanelSize() => SidePanel.GetNotePanel()?.Height ?? _layout.StateBehaviorPanelSize;
    public void SetStateBehaviorPanelSize(double value) { if (SidePanel.GetNotePanel() != null) SidePanel.GetNotePanel().Height = value; }
    public bool GetStateBehaviorPanelVisible() => SidePanel.GetNotePanel() == null ? _layout.StateBehaviorPanelVisible : !SidePanel.GetNotePanel().Gone;
    public void SetStateBehaviorPanelVisible(bool value) { if (SidePanel.GetNotePanel() != null) SidePanel.GetNotePanel().Gone = !value; }
    public double GetSongStatesPanelSize() => SidePanel.GetInfoPanel()?.Height ?? _layout.SongStatesPanelSize;
    public void SetSongStatesPanelSize(double value) { if (SidePanel.GetInfoPanel() != null) SidePanel.GetInfoPanel().Height = value; }
    public bool GetSongStatesPanelVisible() => SidePanel.GetInfoPanel() == null ? _layout.SongStatesPanelVisible : !SidePanel.GetInfoPanel().Gone;
    public void SetSongStatesPanelVisible(bool value) { if (SidePanel.GetInfoPanel() != null) SidePanel.GetInfoPanel().Gone = !value; }
    public bool GetKeyboardVisible() => !Keyboard.Gone;
    public void SetKeyboardVisible(bool value) => Keyboard.Gone = !value;
    public double GetKeyboardNormalSize() => Keyboard.GetExpandedHeight();
    public void SetKeyboardNormalSize(double value) => Keyboard.SetExpandedHeight(value);
    public double GetKeyboardCompactSize() => Keyboard.GetCollapsedHeight();
    public void SetKeyboardCompactSize(double value) => Keyboard.SetCollapsedHeight(value);
    public bool GetKeyboardCompactMode() => Keyboard.IsCompact();
    public void SetKeyboardCompactMode(bool value) => Keyboard.SetCompact(value);
    public bool GetTimelineVisible() => !GetWorkspace().GetLevelsPanel().Gone;
    public void SetTimelineVisible(bool value) => GetWorkspace().GetLevelsPanel().Gone = !value;
    public double GetTimelineSize() => GetWorkspace().GetLevelsPanel().Height;
    public void SetTimelineSize(double value) => GetWorkspace().GetLevelsPanel().Height = value;
    public bool GetToolbarVisible() => !GetWorkspace().GetTrackList().Gone;
    public void SetToolbarVisible(bool value) => GetWorkspace().GetTrackList().Gone = !value;
    public bool GetControllerBarVisible() => !GetWorkspace().GetMeterPanel().Gone;
    public void SetControllerBarVisible(bool value) => GetWorkspace().GetMeterPanel().Gone = !value;
    public double GetControllerBarSize() => GetWorkspace().GetMeterPanel().Height;
    public void SetControllerBarSize(double value) => GetWorkspace().GetMeterPanel().Height = value;
    public bool GetTickerBarVisible() => !GetWorkspace().GetEffectsPanel().Gone;
    public void SetTickerBarVisible(bool value) => GetWorkspace().GetEffectsPanel().Gone = !value;
    public bool GetTickerBarSongStates() => GetWorkspace().GetEffectsPanel().IsStateListShown();
    public void SetTickerBarSongStates(bool value) => GetWorkspace().GetEffectsPanel().SetStateListShown(value);
    public bool GetMetronomeVisible() => !GetWorkspace().GetRoutingPanel().Gone;
    public void SetMetronomeVisible(bool value) => GetWorkspace().GetRoutingPanel().Gone = !value;
    public bool GetShowHiddenShowNotes() => GetShowNotesView().IsShowHiddenItems();
    public void SetShowHiddenShowNotes(bool value) => GetShowNotesView().SetShowHiddenItems(value);
    public bool GetSetListGridVisible() => GetWorkspace().IsSidebarOpen();
    public void SetSetListGridVisible(bool value) => GetWorkspace().SetSidebarOpen(value);
    public ItemBrowserPanel GetSetListGrid() => GetWorkspace().GetSidebarToggleView();

    #endregion

    /// <summary>
    /// What to load when the program starts; the values follow the order of the choices on the
    /// startup options page.
    /// </summary>
    public enum StartupSongKind
    {
        LastSetList,
        SetListFile,
        SongsFolder,
        EmptySetList,
        EmptySong,
        SongFile,
    }

    /// <summary>
    /// How program numbers, RPNs and note names are shown, applied to the shared formatters.
    /// </summary>
    public sealed class MidiOutputSettings
    {
        [Configurable("baseProgramNumber")]
        public int BaseProgramNumber = 1;

        [Configurable("programNumberFormat")]
        public ProgramNumberFormat ProgramNumberFormat = ProgramNumberFormat.SeparateBanks;

        [Configurable("rpnFormat")]
        public RpnFormat RpnFormat;

        [Configurable("octaveOffset")]
        public int OctaveOffset = 1;

        /// <summary>
        /// Applies the settings to the formatters; true when that changed how values are shown.
        /// </summary>
        public bool ApplyToFormatters()
        {
            bool changed = ProgramNumberConverter.ProgramNumberOffset != BaseProgramNumber
                || ProgramNumberConverter.NumberFormat != ProgramNumberFormat
                || MidiPosition.CurrentFormat != RpnFormat
                || NoteConverter.OctaveOffset != OctaveOffset;
            ProgramNumberConverter.ProgramNumberOffset = BaseProgramNumber;
            ProgramNumberConverter.NumberFormat = ProgramNumberFormat;
            MidiPosition.CurrentFormat = RpnFormat;
            NoteConverter.OctaveOffset = OctaveOffset;
            return changed;
        }
    }
}
