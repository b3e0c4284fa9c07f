/*
 * Acts as the application's central controller, reached through a static instance. The constructor
 * sets defaults and registers the objects whose state is saved in the settings file. Start then
 * reads an optional bootstrap file, loads the settings dictionary, and creates the audio engine,
 * scheduler, item registry and network server, so anything that touches those must run after it.
 * Later calls switch the current song, the background rack and the set list, and each switch
 * raises its own handler list; those lists are changed through lock-free compare-and-swap loops.
 * Text variables are registered as lambdas that are read lazily and refreshed by name through the
 * Refresh methods. Deferred work goes through a pending-action queue that the host drains when
 * ProcessRequested asks it to.
 */
using Cantabile;
using Cantabile.Core;
using GuiKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Holds all session-wide state in one instance; most members assume Start has already created
/// m_audioEngine, m_scheduler and m_registry.
/// </summary>
public sealed class HostController
{
    // Static members

    // Expose this instance as a global singleton
    private static HostController s_instance;

    // Public callbacks set up by the user interface
    public Action<string> ErrorReported;
    /// <summary>
    /// Set by the user interface; not invoked anywhere in this class.
    /// </summary>
    public Action<RackDocument> ItemSelected;
    /// <summary>
    /// Consulted by the "selected plugin" and "selected media file" variables; the constructor sets
    /// it to return null, so nothing is treated as selected until the user interface replaces it.
    /// </summary>
    public Func<object> SelectedItemProvider;
    public KeyBindingProvider ExtensionManager;
    /// <summary>
    /// Invoked without a null check by RequestFile when the user must pick a file, so it has to be
    /// assigned before any prompting request is made.
    /// </summary>
    public Action<string, string> FileRequested;
    /// <summary>
    /// Invoked without a null check each time an action is queued; the host is expected to respond
    /// by calling ProcessPendingActions.
    /// </summary>
    public Action ProcessRequested;
    public Func<List<TimeSignature2>> ListProvider;
    public Func<List<int>> IndexListProvider;
    public Func<string, int> NameToIndexResolver;
    public Action<PluginHost, bool> ComponentToggled;
    public IFlashTempo ControllerLink;

    /// <summary>
    /// Created in Start; activated and deactivated together with the audio engine, and wraps each
    /// song switch in a batch.
    /// </summary>
    private ReactiveScheduler m_scheduler;
    private ItemRegistry m_registry;
    private Action<Dictionary<string, object>> m_settingsLoaded;
    /// <summary>
    /// The last transport state seen by OnTransportChanged, compared with the engine's current
    /// state to decide which transport event to send.
    /// </summary>
    private TransportState m_transportState;
    private bool m_musicalTransportPosition;
    /// <summary>
    /// The display mode used at the previous UpdateMusicalPosition call, so a mode toggle alone
    /// still forces the position variables to refresh.
    /// </summary>
    private bool m_lastMusicalTransportPosition;
    /// <summary>
    /// Together with the next five fields, caches the last transport values that were reported.
    /// UpdateMusicalPosition notifies only the variables whose value differs, and a non-zero tempo
    /// here means the cache holds real values.
    /// </summary>
    private double m_lastTempo;
    private int m_lastTimeSigNumerator;
    private int m_lastTimeSigDenominator;
    private double m_lastPpqPosition;
    private double m_lastBarStartPpq;
    private long m_lastSamplePosition;
    /// <summary>
    /// Set when the driver asks for a restart while restarts are held back; consumed by
    /// SetSuspended when the suspend count returns to zero, and cleared by StartAudio.
    /// </summary>
    private bool m_restartPending;
    /// <summary>
    /// Nesting depth of SetSuspended(true) calls; a pending restart runs only when this drops back
    /// to zero. StartAudio resets it to zero.
    /// </summary>
    private int m_suspendCount;
    private MetronomeSettings m_audioEngine;
    private ShellRegistration m_shellRegistration;
    [Configurable("networkServer", IsRequired = true)]
    private WebHostServer m_networkServer;
    private string m_instanceName;
    private string m_dataFolder;
    /// <summary>
    /// The raw settings dictionary loaded in Start. LoadSettings later copies entries from it into
    /// the registered objects, and Start's own reads take their values from it directly.
    /// </summary>
    private Dictionary<string, object> m_settingsData;
    /// <summary>
    /// Maps a settings key to the object saved under it. SaveSettings serializes this whole map and
    /// LoadSettings populates each object from the entry with the same key, so the keys must stay
    /// stable across builds.
    /// </summary>
    private Dictionary<string, object> m_persistedObjects;
    /// <summary>
    /// True only while RestartAudio is between Deactivate and StartAudio; it makes a nested
    /// RestartAudio call return at once.
    /// </summary>
    private bool m_restarting;
    private Action m_stopped;
    private Action m_closing;
    [Configurable("SongsFolder")]
    private string m_songsFolder;
    [Configurable("RacksFolder")]
    private string m_racksFolder;
    [Configurable("SetListsFolder")]
    private string m_setListsFolder;
    private string m_mediaFilesFolder;
    [Configurable("BackgroundRackFile")]
    private string m_globalRackFile;
    private Action m_backgroundRackChanged;
    private bool m_showEnvironmentPortsInRacks;
    private bool m_showLoopBackPorts;
    private bool m_defaultSoloControlOn;
    private MouseWheelMode m_mouseWheelMode;
    private IEnumerable<IBindingSource> m_extraPlugins;
    /// <summary>
    /// Static, so the list built on the first EnumeratePlugins call is shared by every instance and
    /// never rebuilt.
    /// </summary>
    private static List<IBindingSource> s_builtInPlugins;
    private Action m_sessionChanged;
    private Action m_loading;
    private Action m_loaded;
    private bool m_isLoading;
    private ChangeNotifier m_transposeTracker;
    private Action<SongProject> m_documentSwitched;
    private Action m_songChanged;
    private Rack m_globalRack;
    private SongProject m_currentSong;
    private Action<SetListModel> m_setListSwitched;
    private Action m_setListModified;
    private SetListModel m_currentSetList;
    private PluginLibrary m_pluginLibrary;
    [Configurable("debugFlags")]
    private DebugFlags m_debugFlags;
    private long m_licenseId;
    private string m_lastRunVersion;
    /// <summary>
    /// FIFO queue drained by ProcessPendingActions; QueueAction and non-prompting RequestFile calls
    /// append to it.
    /// </summary>
    private List<Action> m_pendingActions;
    /// <summary>
    /// A single slot holding the callback for a file prompt; a second prompting request replaces
    /// the first before it runs.
    /// </summary>
    private Action m_deferredAction;
    private AutoRecorder m_autoRecorder;
    private ILoadProgress m_activeLayout;
    private bool m_wrapAtEndOfSetList;
    private bool m_wrapAtEndOfSongStates;
    private bool m_wrapAtEndOfRackStates;
    private string m_primaryGainCurveName;
    private string m_midiGainCurveName;
    private string m_levelMeterCurveName;
    private Action m_primaryGainChanged;
    private Action m_levelMeterChanged;
    private TimelineRulerConfig m_primaryGainCurve;
    private TimelineRulerConfig m_levelMeterCurve;
    private TimelineRulerConfig m_midiGainCurve;
    private List<TimelineRulerConfig> m_gainCurves;
    [Configurable("resourceFolder")]
    private string m_resourceFolder;
    private string m_externalResourceFolder;
    private Action<List<MidiRoute>> m_enabledItemsChanged;
    /// <summary>
    /// Coalesces enabled-route updates: while true, further ScheduleEnabledItemsUpdate calls add
    /// nothing to the queue.
    /// </summary>
    private bool m_enabledItemsUpdateScheduled;
    private Action<Rack, Rack> m_globalRackSwapped;
    private Action<string> m_logMessage;
    /// <summary>
    /// Listeners are held weakly, so an observer that is no longer referenced elsewhere does not
    /// have to unregister.
    /// </summary>
    private WeakReferenceList<IEngineStateListener> m_observers;

    /// <summary>
    /// Runs once, before the first instance is created or any static member is used, so these JSON
    /// registrations are in place before Start deserializes anything.
    /// </summary>
    static HostController()
    {
        RoutableObject.RegisterJsonTypes();
        Connection.RegisterJsonTypes();
        ColoredItemBase.RegisterJsonReader();
    }

    // Constructor
    public HostController()
    {
        // Positions start in bars and beats; the MusicalTransportPosition property switches to
        // elapsed time.
        m_musicalTransportPosition = true;
        SelectedItemProvider = () => null;

        // The shell registration gets its title and tooltip here; Start changes the title later if
        // an instance name is given, and shows the registration only after the engine exists.
        ShellRegistration shell = new ShellRegistration();
        shell.SetTooltip(StringTable2.Get(-1952067330));
        shell.SetTitle(StringTable2.Get(-1952067330));
        m_shellRegistration = shell;

        // The containers must exist before the RegisterPersistedObject calls below, which add to
        // this dictionary.
        m_persistedObjects = new Dictionary<string, object>();
        m_transposeTracker = new ChangeNotifier();
        m_pendingActions = new List<Action>();
        m_autoRecorder = new AutoRecorder();
        m_primaryGainCurveName = StringTable2.Get(-1952067351);
        m_midiGainCurveName = StringTable2.Get(-1952067433);
        m_levelMeterCurveName = StringTable2.Get(-1952067351);
        m_observers = new WeakReferenceList<IEngineStateListener>();

        // Default folders
        SetSongsFolder(StoragePaths.GetUserDataPath());
        // The racks and resource folders are subfolders of the user data path, while songs and set
        // lists share the data path itself.
        SetRacksFolder(Path.Combine(StoragePaths.GetUserDataPath(), StringTable2.Get(-1952067404)));
        SetResourceFolder(Path.Combine(StoragePaths.GetUserDataPath(), StringTable2.Get(-1952067416)));
        SetSetListsFolder(StoragePaths.GetUserDataPath());

        // Objects whose state is persisted in the settings file
        RegisterPersistedObject(StringTable2.Get(-1952067240), this);
        // The plugin library is constructed after this instance is registered, and its FindPlugin
        // becomes the static resolver that every PluginHost uses to locate plugins.
        m_pluginLibrary = new PluginLibrary(this);
        RegisterPersistedObject(StringTable2.Get(-1952067254), m_pluginLibrary);
        RegisterPersistedObject(StringTable2.Get(-1952067208), m_autoRecorder);
        // A static hook, so the library of the most recently constructed controller is the one
        // that is used.
        PluginHost.PluginResolver = m_pluginLibrary.FindPlugin;

        // These three handlers keep the text variables current. They call GetAudioEngine, which
        // stays null until Start, so these events must not fire before Start has run.
        AddSetListModifiedHandler(RefreshSetListFileStatus);
        AddSongChangedHandler(RefreshSongStatus);
        GetTransposeTracker().AddChangeHandler(RefreshTransposeStatus);

        // Assigned through the properties so that these defaults match what the settings loader
        // would set; saved settings can override them in LoadSettings.
        DefaultSoloControlOn = true;
        MouseWheelMode = MouseWheelMode.OnlyWithKey;
    }

    /// <summary>
    /// Returns whatever SetInstance last stored. Start and CollectEnabledItems go through this
    /// instead of using this object, so SetInstance must be called before either of them.
    /// </summary>
    public static HostController GetInstance()
    {
        return s_instance;
    }

    /// <summary>
    /// Replaces the shared instance with no checks; passing null clears it.
    /// </summary>
    public static void SetInstance(HostController instance)
    {
        s_instance = instance;
    }

    public ReactiveScheduler GetLogManager()
    {
        return m_scheduler;
    }

    public ItemRegistry GetDocumentStore()
    {
        return m_registry;
    }

    // Listeners can be notified when the settings have been loaded
    public void AddSettingsLoadedHandler(Action<Dictionary<string, object>> cb)
    {
        // Thread safe add
        Action<Dictionary<string, object>> c1;
        Action<Dictionary<string, object>> c2;
        // Lock-free add: the current list is read, combined with cb into a new delegate, and
        // published only if the field still holds the list that was read. If another thread
        // changed the field in between, CompareExchange returns that other value and the loop
        // retries, so no concurrent add or remove is lost.
        do
        {
            c1 = m_settingsLoaded;
            c2 = (Action<Dictionary<string, object>>)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_settingsLoaded, c2, c1) != c1);
    }

    public void RemoveSettingsLoadedHandler(Action<Dictionary<string, object>> cb)
    {
        // Thread safe remove
        Action<Dictionary<string, object>> c1;
        Action<Dictionary<string, object>> c2;
        do
        {
            c1 = m_settingsLoaded;
            c2 = (Action<Dictionary<string, object>>)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_settingsLoaded, c2, c1) != c1);
    }

    // Call this when starting the app to initialize everything
    public bool Start(string instanceName)
    {
        // A null or whitespace name keeps the default settings folder and title; any other value
        // gives this instance its own folder.
        m_instanceName = instanceName;

        // Get the settings folder
        string sExePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().CodeBase);
        // CodeBase is a file URI, and taking its directory yields a string that begins with a
        // six-character "file:\" prefix; removing that prefix leaves a plain local folder path for
        // the bootstrap file lookup.
        if (sExePath.StartsWith("file:\\"))
            sExePath = sExePath.Substring(6);

        // The bootstrap file sits beside the executable and only decides where the real settings
        // folder lives.
        string sBootStrapSettingsFile = Path.Combine(sExePath, "BootStrapSettings.json");

        StartupSettings bootStrapSettings = null;
        // A missing or unreadable bootstrap file is not fatal: a read failure is reported through
        // ErrorReported, which must already be assigned, and the defaults are used.
        if (File.Exists(sBootStrapSettingsFile))
        {
            try
            {
                bootStrapSettings = Serializer.Load<StartupSettings>(sBootStrapSettingsFile, SerializeOptions.None);
            }
            catch (Exception x)
            {
                ErrorReported(string.Format(Localizer.Localize("App.ErrorLoadBootStrap"), sBootStrapSettingsFile, x.Message));
            }
        }

        // After this point bootStrapSettings is never null, so SettingsFolder can be read safely.
        if (bootStrapSettings == null)
        {
            bootStrapSettings = new StartupSettings();
        }

        // Work out the name of the settings folder
        string settingsFolderName = "Settings";
        // Example: a 64-bit process with instance name "Stage" uses the folder "Settings64_Stage";
        // a 32-bit process with no name uses "Settings". Each bitness and instance therefore keeps
        // its own settings.
        if (Platform.IsX64)
            settingsFolderName += "64";
        if (!string.IsNullOrWhiteSpace(m_instanceName))
            settingsFolderName += string.Format("_{0}", m_instanceName);

        // Work out the settings folder to use
        string sSystemSettingsRoot;
        // With no override the root is a fixed application folder under the platform's app-data
        // folder; an override may contain environment variables such as %USERPROFILE%, which are
        // expanded here.
        if (string.IsNullOrEmpty(bootStrapSettings.SettingsFolder))
        {
            sSystemSettingsRoot = Path.Combine(Platform.AppDataFolder, "Cantabile");
        }
        else
        {
            sSystemSettingsRoot = Environment.ExpandEnvironmentVariables(bootStrapSettings.SettingsFolder);
        }

        // Every later path (settings, backups, the default background rack, the log) is built from
        // m_dataFolder, so this must be set before any of them is used.
        m_dataFolder = Path.Combine(sSystemSettingsRoot, settingsFolderName);

        if (!Directory.Exists(m_dataFolder))
        {
            Directory.CreateDirectory(m_dataFolder);
        }

        // Points the debug log at a file inside the data folder, so the folder has to exist first,
        // which the lines above ensure.
        DebugLog.Trace(Path.Combine(m_dataFolder, "FileManagerErrorLog.txt"));

        if (m_instanceName != null)
        {
            m_shellRegistration.SetTitle(string.Format(StringTable2.Get(-1952067138), m_instanceName));
        }

        // GetInstance is used here, so SetInstance must already have been called. If the shell
        // registration reports it is visible, Start returns false before loading settings or
        // creating the engine.
        if (GetInstance().GetConsoleLog().IsVisible())
            return false;

        // Load settings
        m_debugFlags = DebugFlags.Default;
        // Any exception in this block is rethrown wrapped with the settings path, so a corrupt
        // settings file stops start-up instead of being silently replaced.
        try
        {
            // When no settings file exists the dictionary starts empty, and every read below falls
            // back to its default.
            if (File.Exists(GetSettingsFilePath()))
            {
                m_settingsData = Serializer.Load<Dictionary<string, object>>(GetSettingsFilePath(), SerializeOptions.None);

                // Keep a copy of the last loaded settings
                try
                {
                    // The old backup is deleted first because File.Copy without overwrite fails if
                    // the target exists. Both steps are best effort, and a failure leaves the
                    // loaded settings intact.
                    File.Delete(Path.ChangeExtension(GetSettingsFilePath(), StringTable2.Get(-1952067164)));
                    File.Copy(GetSettingsFilePath(), Path.ChangeExtension(GetSettingsFilePath(), StringTable2.Get(-1952067164)));
                }
                catch
                {
                }
            }
            else
            {
                // An empty dictionary is still a valid settings store: later SetValue calls and
                // LoadSettings work on it normally.
                m_settingsData = new Dictionary<string, object>();
            }

            // When the key is absent the flags come from the fixed fallback value given here; the
            // value is stored as unsigned and cast through int into the enum.
            m_debugFlags = (DebugFlags)(int)Serializer.GetValue<uint>(m_settingsData, StringTable2.Get(-1952065965), 34u);
            // The licence id is read straight from the dictionary, because the
            // LicenseIdSerialization property ignores assigned values.
            SetLicenseId(Serializer.GetValue<long>(m_settingsData, StringTable2.Get(-1952065930), 0L));
            m_externalResourceFolder = Serializer.GetValue<string>(m_settingsData, StringTable2.Get(-1952066022), null);
            m_lastRunVersion = Serializer.GetValue<string>(m_settingsData, StringTable2.Get(-1952065995), null);

            // Move the resource folder setting from its old key
            if (string.IsNullOrEmpty(m_externalResourceFolder))
            {
                // Moves the value from the old key to the new one and clears the old key, so the
                // move happens once and later saves carry only the new key.
                m_externalResourceFolder = Serializer.GetValue<string>(m_settingsData, StringTable2.Get(-1952065836), null);
                Serializer.SetValue(m_settingsData, StringTable2.Get(-1952066022), m_externalResourceFolder);
                Serializer.SetValue(m_settingsData, StringTable2.Get(-1952065836), null);
            }

            // Look for a resource folder beside the executable
            if (string.IsNullOrEmpty(m_externalResourceFolder))
            {
                // Two fixed folder names beside the executable are tried in turn; the first that
                // exists is adopted and written back to the settings.
                string exeFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                string candidate = Path.Combine(exeFolder, StringTable2.Get(-1952065804));
                // Converts the combined path to a local path through a Uri and unescapes
                // percent-encoded characters, so for example "%20" becomes a space before the
                // directory check.
                candidate = Uri.UnescapeDataString(new Uri(candidate).LocalPath);
                if (!Directory.Exists(candidate))
                {
                    candidate = Path.Combine(exeFolder, StringTable2.Get(-1952065822));
                    candidate = Uri.UnescapeDataString(new Uri(candidate).LocalPath);
                }
                // If neither candidate exists the external resource folder stays empty, and
                // resource lookups then search only beside the executable.
                if (Directory.Exists(candidate))
                {
                    m_externalResourceFolder = candidate;
                    Serializer.SetValue(m_settingsData, StringTable2.Get(-1952066022), m_externalResourceFolder);
                }
            }

            // Creating the folder is best effort; if it fails the path is kept, and later lookups
            // simply find nothing there.
            try
            {
                if (!string.IsNullOrEmpty(m_externalResourceFolder) && !Directory.Exists(m_externalResourceFolder))
                    Directory.CreateDirectory(m_externalResourceFolder);
            }
            catch
            {
            }

            // Handlers get the raw dictionary before LoadSettings copies values into the
            // registered objects, so they may read or adjust entries first.
            if (m_settingsLoaded != null)
                m_settingsLoaded(m_settingsData);

            // Keep a copy of the settings written by a different build
            if (GetLastRunBuild() != 0 && GetLastRunBuild() != int.Parse(AppInfo.GetBuildNumber()))
            {
                // When the settings were last written by a different build, for example build 3150
                // while this is build 3209, a copy tagged with the old build number is kept beside
                // the settings file. A build of 0, meaning unknown, skips this.
                try
                {
                    File.Copy(GetSettingsFilePath(), Path.ChangeExtension(GetSettingsFilePath(), string.Format(StringTable2.Get(-1952065915), GetLastRunBuild())));
                }
                catch
                {
                }
            }
        }
        catch (Exception x)
        {
            // The inner exception is kept as the cause, so the original failure is still available
            // to whoever catches this.
            throw new Exception(string.Format(Localizer.Localize(StringTable2.Get(-1952065867)), GetSettingsFilePath(), x.Message), x);
        }

        // Setup logging
        DebugLog.ApplyFlags(m_debugFlags);

        // Pointer size gives the process bitness: 8 bytes gives "x64", 4 bytes gives "x86".
        string sPlatform = Marshal.SizeOf(typeof(IntPtr)) > 4 ? "x64" : "x86";
        DebugLog.Error("Application Info:");
        DebugLog.Error("  Platform: {0}, Version: {1}, Build: {2}", new object[] { sPlatform, AppInfo.GetVersionShort(), AppInfo.GetBuildNumber() });
        DebugLog.Flush();
        DebugLog.Error(StringTable2.Get(-1952066485));
        // Passes the data folder and the identifier that includes the build and bitness to the
        // native logging side.
        NativeLogBridge.LogMessage(GetInstance().GetDataFolder(), GetInstance().GetAppIdentifier());

        // Create the audio engine
        m_audioEngine = new MetronomeSettings();
        // A requested restart is held back while suspended, whereas a needed restart happens at
        // once. Transport change and reset share one handler, which compares against the last
        // state seen.
        m_audioEngine.AddRestartRequestedHandler(OnRestartRequested);
        m_audioEngine.AddRestartNeededHandler(OnRestartNeeded);
        m_audioEngine.AddTransportChangedHandler(OnTransportChanged);
        m_audioEngine.AddTransportResetHandler(OnTransportChanged);
        // Each profiler sample is labelled with the current song and state through
        // OnProfilerSample.
        m_audioEngine.GetAudioCore().GetBufferManager().SampleCompleted = OnProfilerSample;

        // The scheduler and the registry receive this controller and are created before the shell
        // is shown and before the engine is registered as a persisted object.
        m_scheduler = new ReactiveScheduler(this);
        m_registry = new ItemRegistry(this);
        m_shellRegistration.Show();
        RegisterPersistedObject(StringTable2.Get(-1952066455), m_audioEngine);

        // The variables need the engine's variable provider, so they must be registered after the
        // engine is created.
        RegisterVariables();
        Expression2.RegisterFactory();
        // Loading the gain curves also resolves the three selected curve names, which until now
        // held constructor defaults or loaded values.
        LoadGainCurves();

        // The network server is created last and is started and stopped together with the audio
        // engine.
        m_networkServer = new WebHostServer(this);

        return true;
    }

    // Pass an event to the current song and the background rack
    public void NotifyDocuments(string group, int eventId, int value)
    {
        // One visited set is passed to both calls, so the background rack's pass sees everything
        // the song's pass has already recorded in it.
        HashSet<RackDocument> visited = new HashSet<RackDocument>();
        if (m_currentSong != null)
            m_currentSong.PropagateMidiEvent(visited, group, eventId, value);
        if (m_globalRack != null)
            m_globalRack.PropagateMidiEvent(visited, group, eventId, value);
    }

    /// <summary>
    /// Handles both transport change and transport reset, and turns a state change into one event
    /// sent to the documents.
    /// </summary>
    private void OnTransportChanged()
    {
        // With no transport the state counts as Stopped, so losing the transport while playing
        // sends the stop event.
        TransportState state = TransportState.Stopped;
        if (m_audioEngine.GetTransport() != null)
            state = m_audioEngine.GetTransport().GetTransportState();

        // When the state has not changed, only the displayed variables are refreshed, for example
        // after a position reset.
        if (m_transportState == state)
        {
            RefreshTransportStatus();
            return;
        }

        // Events are sent only while a song is loaded, but the new state is recorded either way,
        // so a song opened later does not receive a stale transition.
        if (GetCurrentSong() != null)
        {
            // The event id depends on both states: Paused to Playing sends 7, any other change to
            // Playing sends 5, Paused sends 6 and Stopped sends 8. An unlisted state sends
            // nothing.
            switch (state)
            {
                case TransportState.Playing:
                    if (m_transportState == TransportState.Paused)
                        NotifyDocuments(TransportBindings.groupName, 7, 0);
                    else
                        NotifyDocuments(TransportBindings.groupName, 5, 0);
                    break;

                case TransportState.Paused:
                    NotifyDocuments(TransportBindings.groupName, 6, 0);
                    break;

                case TransportState.Stopped:
                    NotifyDocuments(TransportBindings.groupName, 8, 0);
                    break;
            }
        }

        // Recorded before the refresh so the variables read the new state.
        m_transportState = state;
        RefreshTransportStatus();
    }

    /// <summary>
    /// Returns an empty string instead of null when no host was found, so the variable always
    /// yields text.
    /// </summary>
    private string GetPluginName(PluginHost host)
    {
        if (host == null)
            return string.Empty;
        return host.ReadName();
    }

    /// <summary>
    /// Callers that pick a host from the song filter out hosts without a plugin instance; the
    /// selected-item path does not apply that filter.
    /// </summary>
    private string GetPluginProductName(PluginHost host)
    {
        if (host == null)
            return string.Empty;
        return host.GetPluginInstance().GetProductName();
    }

    /// <summary>
    /// Null or empty input is returned unchanged instead of being passed to Path, so "no file"
    /// stays null or empty in the variables.
    /// </summary>
    private static string GetFileTitle(string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// Same as GetFileTitle but returns the directory part; for "C:\Songs\A.song" this gives
    /// "C:\Songs".
    /// </summary>
    private static string GetFolderName(string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;
        return Path.GetDirectoryName(path);
    }

    /// <summary>
    /// Uses the first media player found in the song's object list; null at any step (no song, no
    /// player, no file) gives null.
    /// </summary>
    private string GetFirstMediaFile()
    {
        // The callers reach this through variables that may be evaluated while no song is loaded.
        MediaPlayerRack player = GetCurrentSong()?.GetObjects().OfType<MediaPlayerRack>().FirstOrDefault();
        if (player == null)
            return null;
        if (player.CurrentFile() == null)
            return null;
        return player.CurrentFile().GetFilePath();
    }

    /// <summary>
    /// Only a selected item that is a media player counts; any other selection gives null.
    /// </summary>
    private string GetSelectedMediaFile()
    {
        // Uses the session controller's current item instead of the first or the selected player.
        MediaPlayerRack player = SelectedItemProvider() as MediaPlayerRack;
        if (player == null)
            return null;
        if (player.CurrentFile() == null)
            return null;
        return player.CurrentFile().GetFilePath();
    }

    private string GetSessionMediaFile()
    {
        // The as-cast gives null when the session's current item is not a media player.
        MediaPlayerRack player = GetCurrentSong()?.GetSessionController().GetCurrent() as MediaPlayerRack;
        if (player == null)
            return null;
        if (player.CurrentFile() == null)
            return null;
        return player.CurrentFile().GetFilePath();
    }

    /// <summary>
    /// Persisted setting that chooses between bars-and-beats and elapsed-time display of the
    /// transport position.
    /// </summary>
    [Configurable("musicalTransportPosition")]
    public bool MusicalTransportPosition
    {
        get
        {
            return m_musicalTransportPosition;
        }
        set
        {
            // Refreshes at once, so the position variables switch format without waiting for the
            // next transport update; UpdateMusicalPosition treats a mode change as a reason to
            // notify.
            m_musicalTransportPosition = value;
            UpdateMusicalPosition();
        }
    }

    // Register the text variables that can be shown in the user interface
    private void RegisterVariables()
    {
        // Each variable is a lambda evaluated whenever it is read, so it always reflects current
        // state. The Refresh methods only tell listeners which names to read again, so every name
        // notified there must match a name registered here.
        TimeVariableProvider variables = GetAudioEngine().GetVariables();

        // Song file
        variables.SetVariable(StringTable2.Get(-1952066533), () =>
        {
            if (GetCurrentSong() != null)
                return GetCurrentSong().GetFilePath();
            return string.Empty;
        });
        // The title and folder variables go through the same helpers, so with no song they yield
        // null instead of an empty string.
        variables.SetVariable(StringTable2.Get(-1952066552), () => GetFileTitle(GetCurrentSong() == null ? null : GetCurrentSong().GetFilePath()));
        variables.SetVariable(StringTable2.Get(-1952066504), () => GetFolderName(GetCurrentSong() == null ? null : GetCurrentSong().GetFilePath()));

        // Plugins
        variables.SetVariable(StringTable2.Get(-1952066517), () => GetPluginName(GetCurrentSong() == null ? null : GetCurrentSong().GetObjects().OfType<PluginHost>().FirstOrDefault(x => x.GetPluginInstance() != null)));
        // The first hosted plugin that has a loaded instance counts, in the order GetObjects
        // returns them; the next four variables narrow this to synth and non-synth plugins.
        variables.SetVariable(StringTable2.Get(-1952066351), () => GetPluginProductName(GetCurrentSong() == null ? null : GetCurrentSong().GetObjects().OfType<PluginHost>().FirstOrDefault(x => x.GetPluginInstance() != null)));
        // Category is read only for hosts that already passed the instance check, because && stops
        // at the first false operand.
        variables.SetVariable(StringTable2.Get(-1952066316), () => GetPluginName(GetCurrentSong() == null ? null : GetCurrentSong().GetObjects().OfType<PluginHost>().FirstOrDefault(x => x.GetPluginInstance() != null && x.GetPluginInfo().Category == PluginCategory.Synth)));
        variables.SetVariable(StringTable2.Get(-1952066407), () => GetPluginProductName(GetCurrentSong() == null ? null : GetCurrentSong().GetObjects().OfType<PluginHost>().FirstOrDefault(x => x.GetPluginInstance() != null && x.GetPluginInfo().Category == PluginCategory.Synth)));
        variables.SetVariable(StringTable2.Get(-1952066373), () => GetPluginName(GetCurrentSong() == null ? null : GetCurrentSong().GetObjects().OfType<PluginHost>().FirstOrDefault(x => x.GetPluginInstance() != null && !(x.GetPluginInfo().Category == PluginCategory.Synth))));
        variables.SetVariable(StringTable2.Get(-1952066209), () => GetPluginProductName(GetCurrentSong() == null ? null : GetCurrentSong().GetObjects().OfType<PluginHost>().FirstOrDefault(x => x.GetPluginInstance() != null && !(x.GetPluginInfo().Category == PluginCategory.Synth))));
        // The selected item must be a PluginHost; any other selection gives an empty string
        // through GetPluginName.
        variables.SetVariable(StringTable2.Get(-1952066184), () => GetPluginName(SelectedItemProvider() as PluginHost));
        variables.SetVariable(StringTable2.Get(-1952066205), () => GetPluginProductName(SelectedItemProvider() as PluginHost));

        // Media files
        variables.SetVariable(StringTable2.Get(-1952066301), () => GetFirstMediaFile());
        // Three groups of three (path, title, folder): the first media player, the selected player
        // and the session's current player.
        variables.SetVariable(StringTable2.Get(-1952066258), () => GetFileTitle(GetFirstMediaFile()));
        variables.SetVariable(StringTable2.Get(-1952066096), () => GetFolderName(GetFirstMediaFile()));
        variables.SetVariable(StringTable2.Get(-1952066059), () => GetSelectedMediaFile());
        variables.SetVariable(StringTable2.Get(-1952066147), () => GetFileTitle(GetSelectedMediaFile()));
        variables.SetVariable(StringTable2.Get(-1952066176), () => GetFolderName(GetSelectedMediaFile()));
        variables.SetVariable(StringTable2.Get(-1952066138), () => GetSessionMediaFile());
        variables.SetVariable(StringTable2.Get(-1952064948), () => GetFileTitle(GetSessionMediaFile()));
        variables.SetVariable(StringTable2.Get(-1952064911), () => GetFolderName(GetSessionMediaFile()));

        // Set list
        variables.SetVariable(StringTable2.Get(-1952065003), () =>
        {
            // Set list path variables give an empty string when no set list is open.
            if (GetCurrentSetList() != null)
                return GetCurrentSetList().GetFilePath();
            return string.Empty;
        });
        variables.SetVariable(StringTable2.Get(-1952065017), () =>
        {
            if (GetCurrentSetList() != null)
                return Path.GetFileNameWithoutExtension(GetCurrentSetList().GetFilePath());
            return string.Empty;
        });
        variables.SetVariable(StringTable2.Get(-1952064976), () =>
        {
            if (GetCurrentSetList() != null)
                return Path.GetDirectoryName(GetCurrentSetList().GetFilePath());
            return string.Empty;
        });
        // The active item's banked program number is formatted for display; with no set list or no
        // active item the result is empty.
        variables.SetVariable(StringTable2.Get(-1952064804), () =>
        {
            if (GetCurrentSetList() != null)
            {
                if (GetCurrentSetList().GetActiveItem() != null)
                    return ProgramNumberConverter.FormatProgramNumber(GetCurrentSetList().GetActiveItem().GetBankedProgramNumber());
                return string.Empty;
            }
            return string.Empty;
        });
        variables.SetVariable(StringTable2.Get(-1952064818), () =>
        {
            if (GetCurrentSetList() != null)
            {
                if (GetCurrentSetList().GetActiveItem() != null)
                    return GetCurrentSetList().GetActiveItem().GetSongName();
                return string.Empty;
            }
            return string.Empty;
        });
        variables.SetVariable(StringTable2.Get(-1952064829), () =>
        {
            if (GetCurrentSetList() != null)
                return GetCurrentSetList().GetNextName();
            return string.Empty;
        });
        variables.SetVariable(StringTable2.Get(-1952064784), () =>
        {
            if (GetCurrentSetList() != null)
                return GetCurrentSetList().GetPreviousName();
            return string.Empty;
        });
        // Counts and positions fall back to a shared placeholder string instead of empty text, so
        // the same placeholder appears wherever a value is unavailable.
        variables.SetVariable(StringTable2.Get(-1952064867), () =>
        {
            if (GetCurrentSetList() != null)
                return GetCurrentSetList().GetActiveItemPosition();
            // This placeholder is also returned by the song, transport and engine variables when
            // their source is missing.
            return StringTable2.Get(-1952062836);
        });
        variables.SetVariable(StringTable2.Get(-1952064884), () =>
        {
            if (GetCurrentSetList() != null)
                return GetCurrentSetList().GetItemCountText();
            return StringTable2.Get(-1952062836);
        });

        // Song states
        variables.SetVariable(StringTable2.Get(-1952064836), () =>
        {
            // Song-state variables read the current song; the next and previous names ask for the
            // neighbour at offsets +1 and -1.
            if (GetCurrentSong() != null)
                return GetCurrentSong().GetCurrentIndexText();
            return StringTable2.Get(-1952062836);
        });
        variables.SetVariable(StringTable2.Get(-1952064851), () =>
        {
            if (GetCurrentSong() != null)
                return GetCurrentSong().GetCountText();
            return StringTable2.Get(-1952062836);
        });
        variables.SetVariable(StringTable2.Get(-1952064679), () =>
        {
            if (GetCurrentSong() != null)
                return GetCurrentSong().GetCurrentStateColor();
            return string.Empty;
        });
        variables.SetVariable(StringTable2.Get(-1952064694), () =>
        {
            if (GetCurrentSong() != null)
                return GetCurrentSong().GetResolvedStateName();
            return string.Empty;
        });
        // The offset decides the direction: +1 is the next state and -1, below, the previous one.
        variables.SetVariable(StringTable2.Get(-1952064642), () =>
        {
            if (GetCurrentSong() != null)
                return GetCurrentSong().GetAdjacentStateName(1);
            return string.Empty;
        });
        variables.SetVariable(StringTable2.Get(-1952064658), () =>
        {
            if (GetCurrentSong() != null)
                return GetCurrentSong().GetAdjacentStateName(-1);
            return string.Empty;
        });

        // Transport
        variables.SetVariable(StringTable2.Get(-1952064742), () =>
        {
            // Unless the transport exists and reports Playing or Paused, the state reads as the
            // stopped text, including when there is no transport at all.
            if (GetAudioEngine().GetTransport() != null)
            {
                TransportState state = GetAudioEngine().GetTransport().GetTransportState();
                if (state == TransportState.Playing)
                    return Localizer.Localize(StringTable2.Get(-1952062789));
                if (state == TransportState.Paused)
                    return Localizer.Localize(StringTable2.Get(-1952062844));
            }
            return Localizer.Localize(StringTable2.Get(-1952062807));
        });
        // Two position formats share the same beat calculation; this one uses the invariant
        // musical format and the plain time format.
        variables.SetVariable(StringTable2.Get(-1952064767), () =>
        {
            if (GetAudioEngine().GetTransport() == null)
                return StringTable2.Get(-1952062836);
            NativeResult position = GetAudioEngine().GetTransport().GetTimeSignature();
            if (m_musicalTransportPosition)
            {
                // Beats into the bar, counted in units of the time-signature denominator: PPQ
                // counts quarter notes, so the difference is scaled by denominator/4. Example: in
                // 4/4 with PPQ 10.5 and bar start 8 this gives 2.5 beats; in 6/8 with PPQ 9.5 and
                // bar start 8 it gives 1.5 × 8 / 4 = 3 eighth-note beats.
                double beats = (position.PpqPosition - position.BarStartPpq) * position.TimeSigDenominator / 4d;
                return MusicalPosition.FormatInvariant(position.BarNumber, beats);
            }
            // The sample position is converted to microseconds and divided by one million to give
            // seconds for the formatter; for example 2,500,000 µs gives 2.5 s.
            return TimeSpanFormatter.FormatTimeSpan(GetAudioEngine().GetTransport().TicksToMicros(position.SamplePosition) / 1e+06);
        });
        variables.SetVariable(StringTable2.Get(-1952064727), () =>
        {
            if (GetAudioEngine().GetTransport() == null)
                return StringTable2.Get(-1952062836);
            NativeResult position = GetAudioEngine().GetTransport().GetTimeSignature();
            // Same values as the previous variable, but formatted through the truncated musical
            // format and the detailed time format.
            if (m_musicalTransportPosition)
            {
                double beats = (position.PpqPosition - position.BarStartPpq) * position.TimeSigDenominator / 4d;
                return MusicalPosition.FormatTruncated(position.BarNumber, beats);
            }
            return TimeSpanFormatter.FormatTimeSpanDetailed(GetAudioEngine().GetTransport().TicksToMicros(position.SamplePosition) / 1e+06);
        });
        // The combined time signature, for example 6 and 8 passed to the shared format string; the
        // next two variables give the numerator and denominator alone.
        variables.SetVariable(StringTable2.Get(-1952064564), () =>
        {
            if (GetAudioEngine().GetTransport() == null)
                return StringTable2.Get(-1952062836);
            NativeResult position = GetAudioEngine().GetTransport().GetTimeSignature();
            return string.Format(StringTable2.Get(-1952062625), position.TimeSigNumerator, position.TimeSigDenominator);
        });
        variables.SetVariable(StringTable2.Get(-1952064520), () =>
        {
            if (GetAudioEngine().GetTransport() == null)
                return StringTable2.Get(-1952062836);
            NativeResult position = GetAudioEngine().GetTransport().GetTimeSignature();
            return position.TimeSigNumerator.ToString();
        });
        variables.SetVariable(StringTable2.Get(-1952064609), () =>
        {
            if (GetAudioEngine().GetTransport() == null)
                return StringTable2.Get(-1952062836);
            NativeResult position = GetAudioEngine().GetTransport().GetTimeSignature();
            return position.TimeSigDenominator.ToString();
        });
        // Tempo is formatted with a fixed numeric format string, so its precision does not depend
        // on the value.
        variables.SetVariable(StringTable2.Get(-1952064580), () =>
        {
            if (GetAudioEngine().GetTransport() == null)
                return StringTable2.Get(-1952062836);
            NativeResult position = GetAudioEngine().GetTransport().GetTimeSignature();
            return position.Tempo.ToString(StringTable2.Get(-1952062643));
        });

        // Audio engine
        variables.SetVariable(StringTable2.Get(-1952064592), () =>
        {
            // The driver name is available even when the engine is stopped; the sample rate,
            // dropout and latency variables below need a running engine.
            if (GetAudioEngine().AudioDriverSpec != null)
                return GetAudioEngine().AudioDriverSpec.GetDisplayName();
            return StringTable2.Get(-1952062836);
        });
        // The host plugin's rate is read only while the engine runs; otherwise the placeholder is
        // shown.
        variables.SetVariable(StringTable2.Get(-1952064606), () =>
        {
            if (!GetAudioEngine().IsRunning())
                return StringTable2.Get(-1952062836);
            return GetAudioEngine().GetAudioCore().GetHostPlugin().GetSampleRate().ToString();
        });
        variables.SetVariable(StringTable2.Get(-1952065459), () =>
        {
            if (!GetAudioEngine().IsRunning())
                return StringTable2.Get(-1952062836);
            // A count of zero or less selects the first localized text, and any positive count the
            // second.
            if (GetAudioEngine().GetDropoutCount() <= 0)
                return Localizer.Localize(StringTable2.Get(-1952062652));
            return Localizer.Localize(StringTable2.Get(-1952062612));
        });
        variables.SetVariable(StringTable2.Get(-1952065416), () =>
        {
            if (!GetAudioEngine().IsRunning())
                return StringTable2.Get(-1952062836);
            return GetAudioEngine().GetAudioCore().GetHostPlugin().GetLatency().ToString(StringTable2.Get(-1952062700));
        });

        // Transpose
        variables.SetVariable(StringTable2.Get(-1952065429), () =>
        {
            // With no song the placeholder is shown; otherwise the tracker's value is formatted as
            // a signed offset, with the placeholder passed for the formatter to use.
            if (GetCurrentSong() == null)
                return StringTable2.Get(-1952062836);
            // The tracker value comes from UpdateTranspose, which copies the current song's first
            // entry point.
            return IntervalFormatter.FormatOffset(GetTransposeTracker().ReadValue(), StringTable2.Get(-1952062836));
        });
    }

    /// <summary>
    /// Notifies the song file variables and then the state variables; the timing probe batch wraps
    /// all of them, and the nested call opens an inner batch.
    /// </summary>
    public void RefreshSongStatus()
    {
        // Every Refresh method brackets its notifications with BeginBatch/EndBatch in this way, so
        // a group of names is measured as one unit.
        GetAudioEngine().GetTimingProbe().BeginBatch();
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952066533));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952066552));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952066504));
        RefreshSelectionStatus();
        GetAudioEngine().GetTimingProbe().EndBatch();
    }

    /// <summary>
    /// Covers the current, next and previous state names, the state color, and the index and count
    /// text; it runs on every state change or removal in the song.
    /// </summary>
    public void RefreshSelectionStatus()
    {
        GetAudioEngine().GetTimingProbe().BeginBatch();
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064679));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064694));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064642));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064658));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064836));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064851));
        GetAudioEngine().GetTimingProbe().EndBatch();
    }

    /// <summary>
    /// Refreshes the items that change when the set list moves to another song; the file-level
    /// names are covered by RefreshSetListFileStatus.
    /// </summary>
    public void RefreshSetListStatus()
    {
        GetAudioEngine().GetTimingProbe().BeginBatch();
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064804));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064818));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064829));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064784));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064867));
        GetAudioEngine().GetTimingProbe().EndBatch();
    }

    /// <summary>
    /// Runs when the set list is switched, renamed or modified, then also refreshes the per-item
    /// names.
    /// </summary>
    private void RefreshSetListFileStatus()
    {
        GetAudioEngine().GetTimingProbe().BeginBatch();
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952065003));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952065017));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064976));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064884));
        RefreshSetListStatus();
        GetAudioEngine().GetTimingProbe().EndBatch();
    }

    /// <summary>
    /// Notifies every transport variable unconditionally; UpdateMusicalPosition is the version that
    /// notifies only what changed.
    /// </summary>
    private void RefreshTransportStatus()
    {
        GetAudioEngine().GetTimingProbe().BeginBatch();
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064742));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064767));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064727));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064580));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064564));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064520));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064609));
        GetAudioEngine().GetTimingProbe().EndBatch();
    }

    /// <summary>
    /// Called after the engine starts or stops and after the settings are loaded or saved, because
    /// the driver, latency, sample rate and dropout text depend on them.
    /// </summary>
    private void RefreshEngineStatus()
    {
        GetAudioEngine().GetTimingProbe().BeginBatch();
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064592));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952065416));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952064606));
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952065459));
        GetAudioEngine().GetTimingProbe().EndBatch();
    }

    // Notify the position variables that have changed since the last update
    public void UpdateMusicalPosition()
    {
        // Without a transport the cache is cleared once. Because m_lastTempo is checked first,
        // repeated calls with no transport do not keep notifying.
        if (GetAudioEngine().GetTransport() == null)
        {
            // A tempo of 0 marks the cache as already cleared; the transport variables are
            // refreshed once so they show the placeholder.
            if (m_lastTempo != 0d)
            {
                m_lastTempo = 0d;
                m_lastTimeSigNumerator = 0;
                m_lastTimeSigDenominator = 0;
                m_lastPpqPosition = 0d;
                m_lastBarStartPpq = 0d;
                m_lastSamplePosition = 0L;
                RefreshTransportStatus();
            }
            return;
        }

        // The transport is read once into position, so all comparisons below use one consistent
        // snapshot.
        TimeVariableProvider variables = GetAudioEngine().GetVariables();
        GetAudioEngine().GetTimingProbe().BeginBatch();

        NativeResult position = GetAudioEngine().GetTransport().GetTimeSignature();
        // Each cached value is compared and updated separately; example: a move from 120 to 121
        // bpm notifies only the tempo variable, unless the time signature or position also moved.
        if (position.Tempo != m_lastTempo)
        {
            variables.Notify(StringTable2.Get(-1952064580));
            m_lastTempo = position.Tempo;
        }

        // A change to either part of the signature also refreshes the combined signature variable,
        // which is notified once even if both parts changed.
        bool timeSigChanged = false;
        if (position.TimeSigNumerator != m_lastTimeSigNumerator)
        {
            variables.Notify(StringTable2.Get(-1952064520));
            m_lastTimeSigNumerator = position.TimeSigNumerator;
            timeSigChanged = true;
        }
        if (position.TimeSigDenominator != m_lastTimeSigDenominator)
        {
            variables.Notify(StringTable2.Get(-1952064609));
            m_lastTimeSigDenominator = position.TimeSigDenominator;
            timeSigChanged = true;
        }
        if (timeSigChanged)
        {
            variables.Notify(StringTable2.Get(-1952064564));
        }

        // The mode is stored on every call, so a toggle triggers exactly one forced refresh.
        bool modeChanged = m_lastMusicalTransportPosition != m_musicalTransportPosition;
        m_lastMusicalTransportPosition = m_musicalTransportPosition;
        if (m_musicalTransportPosition)
        {
            // In musical mode the position text depends on the PPQ position, the bar start and the
            // signature, so any of these, or a mode switch, forces both position variables to
            // refresh.
            if (m_lastPpqPosition != position.PpqPosition || m_lastBarStartPpq != position.BarStartPpq || timeSigChanged || modeChanged)
            {
                variables.Notify(StringTable2.Get(-1952064767));
                variables.Notify(StringTable2.Get(-1952064727));
            }
        }
        else if (m_lastSamplePosition != position.SamplePosition || modeChanged)
        {
            variables.Notify(StringTable2.Get(-1952064767));
            variables.Notify(StringTable2.Get(-1952064727));
        }

        // All three positions are cached whatever the mode, so switching mode later compares
        // against fresh values.
        m_lastPpqPosition = position.PpqPosition;
        m_lastBarStartPpq = position.BarStartPpq;
        m_lastSamplePosition = position.SamplePosition;
        GetAudioEngine().GetTimingProbe().EndBatch();
    }

    // While suspended, requested restarts are held back until resumed
    public void SetSuspended(bool suspend)
    {
        // Suspending only counts up, and each suspend must be paired with one resume. Example: two
        // suspends followed by one resume leave the count at 1, so a pending restart still waits.
        if (suspend)
        {
            // A restart request that arrives now only sets m_restartPending; see
            // OnRestartRequested.
            m_suspendCount++;
            return;
        }

        // Resuming counts down, and a pending restart runs only when the count reaches 0.
        m_suspendCount--;
        // Example: with the count at 1 and a restart pending, the resume takes the count to 0 and
        // the restart below runs once.
        if (m_suspendCount == 0 && m_restartPending)
        {
            // The count is raised during Deactivate so that a restart request raised while the
            // engine stops is held instead of starting a nested restart.
            m_suspendCount++;
            DebugLog.Info(StringTable2.Get(-1952065509));
            // As in RestartAudio, an engine stopped meanwhile is left stopped.
            bool wasRunning = m_audioEngine.IsRunning();
            Deactivate();
            // Back to 0 before StartAudio, which also resets the count and the pending flag
            // itself.
            m_suspendCount--;
            m_restartPending = false;
            if (wasRunning)
                StartAudio();
            // Reported unconditionally once the restart path has run, so ErrorReported must be
            // assigned.
            ErrorReported(StringTable2.Get(-1952065327));
        }
    }

    /// <summary>
    /// Loads the plugin library (optionally rescanning), then the background rack, then optionally
    /// starts audio; the rack load comes after the plugin load so that its plugins can be resolved.
    /// </summary>
    public void ReloadRacks(bool startAudio, bool rescanPlugins)
    {
        DebugLog.Error(StringTable2.Get(-1952065355));
        using (DebugLog.BeginScope())
        {
            // The plugin library is reached through GetCommandRouter, which returns
            // m_pluginLibrary.
            GetCommandRouter().LoadPlugins(rescanPlugins);
        }
        // If the rack file cannot be created, LoadGlobalRack reports the error and returns, and
        // audio can still start.
        LoadGlobalRack();
        if (startAudio)
        {
            StartAudio();
        }
        DebugLog.Error(StringTable2.Get(-1952065186));
    }

    /// <summary>
    /// Stops the engine and its services through Deactivate; the song and the background rack stay
    /// loaded.
    /// </summary>
    public void UnloadSession()
    {
        DebugLog.Error(StringTable2.Get(-1952065216));
        using (DebugLog.BeginScope())
        {
            Deactivate();
        }
        DebugLog.Error(StringTable2.Get(-1952065179));
    }

    // This method gets called right before the app terminates
    public void Shutdown()
    {
        // The order matters: the network server stops first so no remote request reaches a song
        // being closed, and the engine is disposed last because closing the song and the rack
        // still use it.
        DebugLog.Error(StringTable2.Get(-1952065265));
        using (DebugLog.BeginScope())
        {
            // Stopped unconditionally here, whereas Deactivate stops it only while the engine
            // runs.
            m_networkServer.Stop();
            // Passing true lets the closing song run its deactivation before release.
            SwitchSong(null, true);
            UnloadGlobalRack();
            m_shellRegistration.Hide();
            // After this GetAudioEngine returns null, so no variable lambda, Refresh method or
            // handler that uses the engine may run afterwards.
            m_audioEngine.Dispose();
            m_audioEngine = null;
        }
        DebugLog.Error(StringTable2.Get(-1952065231));
        DebugLog.Error(StringTable2.Get(-1952065064));
        NativeLogBridge.StopNativeLog();
    }

    public MetronomeSettings GetAudioEngine()
    {
        return m_audioEngine;
    }

    public ShellRegistration GetConsoleLog()
    {
        return m_shellRegistration;
    }

    public WebHostServer GetNetworkServer()
    {
        return m_networkServer;
    }

    // Compute the application identifier, which includes the bit-ness of this process
    public string GetAppIdentifier()
    {
        // Combines a fixed name, the build number and "x64" or "x86", so the same build gives
        // different identifiers for each bitness.
        return string.Format(StringTable2.Get(-1952065026), StringTable2.Get(-1952065045), AppInfo.GetBuildNumber(), Platform.IsX64 ? "x64" : "x86");
    }

    public string GetInstanceName()
    {
        return m_instanceName;
    }

    public string GetDataFolder()
    {
        return m_dataFolder;
    }

    public Dictionary<string, object> GetSettingsData()
    {
        return m_settingsData;
    }

    /// <summary>
    /// Uses Dictionary.Add, so registering the same name twice throws ArgumentException; each key
    /// must be unique across the constructor and Start.
    /// </summary>
    public void RegisterPersistedObject(string name, object o)
    {
        // Objects registered after LoadSettings has run are not populated from the loaded
        // settings.
        m_persistedObjects.Add(name, o);
    }

    // Get the file that stores application settings
    public string GetSettingsFilePath()
    {
        // Settings.json inside the data folder, so it is valid only after Start has set
        // m_dataFolder.
        return Path.Combine(GetDataFolder(), "Settings.json");
    }

    public string GetBackupFilePath()
    {
        return Path.Combine(GetDataFolder(), "AutoBackupSettings.json");
    }

    /// <summary>
    /// Writes every registered object under its key in one file, then raises the log message with
    /// the file path and refreshes the engine variables.
    /// </summary>
    public void SaveSettings()
    {
        DebugLog.Error("Saving State");

        // Save global settings
        Serializer.Save(GetSettingsFilePath(), m_persistedObjects, SerializeOptions.None, null);
        // Sends the path to the log message handlers, if any are registered.
        LogMessage(GetSettingsFilePath());
        RefreshEngineStatus();
    }

    /// <summary>
    /// Does nothing to the objects if Start never loaded a dictionary, but still refreshes the
    /// variables and raises the session change.
    /// </summary>
    public void LoadSettings()
    {
        DebugLog.Error(StringTable2.Get(-1952063906));
        // Only keys present in the loaded file are applied; an object whose key is missing keeps
        // its constructor defaults.
        if (m_settingsData != null)
        {
            // This covers the controller itself, the plugin library, the recorder and the audio
            // engine, in the order they were registered.
            foreach (KeyValuePair<string, object> entry in m_persistedObjects)
            {
                object data;
                if (m_settingsData.TryGetValue(entry.Key, out data))
                {
                    // Each entry is prepared before being populated into the live object, so the
                    // existing instance is updated instead of replaced.
                    Serializer.Prepare(data, SerializeOptions.None);
                    Serializer.Populate(entry.Value, data);
                }
            }

            // A first run (or an emptied list) gets the default driver and ports
            GetAudioEngine().EnsureDefaultPorts();

            // Upgrade settings written by older builds
            if (GetLastRunBuild() >= 3000 && GetLastRunBuild() <= 3015)
            {
                // Applies to settings last written by builds 3000 through 3015 inclusive; for
                // example build 3010 gets the defaults and build 3016 does not.
                GetAudioEngine().EnsureDefaultMidiInput();
                GetAudioEngine().EnsureDefaultAudioOutput();
                GetAudioEngine().EnsureDefaultMidiOutput();
            }

            // Settings from any known build before 3209 get both port-display options turned on;
            // build 0, meaning unknown, is excluded so a first run keeps the defaults.
            if (GetLastRunBuild() > 0 && GetLastRunBuild() < 3209)
            {
                // Set after Populate, so these values override whatever the old file held for
                // these two options.
                ShowLoopBackPorts = true;
                ShowEnvironmentPortsInRacks = true;
            }
        }

        // Refreshes the engine variables and raises the session change even when no settings were
        // loaded.
        RefreshEngineStatus();

        // Same event that NotifySessionChanged raises, so listeners reload from the new values.
        if (m_sessionChanged != null)
            m_sessionChanged();
    }

    private void LoadGlobalRack()
    {
        // The fixed file name in the data folder that was used for the background rack before; it
        // is only a source for the move below.
        string legacyFile = Path.Combine(GetDataFolder(), StringTable2.Get(-1952063929));
        string rackFile = GetGlobalRackFilePath();

        // Move the rack file from its old name
        if (File.Exists(legacyFile) && !File.Exists(rackFile))
        {
            // Moves the old file only when the new path is still free, so an existing rack file is
            // never overwritten.
            File.Move(legacyFile, rackFile);
        }

        // Create an empty rack if there isn't one yet
        if (!File.Exists(rackFile))
        {
            // An empty rack is saved first so the registry always has a real file to load.
            try
            {
                Rack rack = new Rack();
                rack.SaveAs(rackFile, true);
            }
            catch (Exception x)
            {
                ErrorReported(string.Format(StringTable2.Get(-1952063897), rackFile, x.Message));
                // If no rack file can be created, nothing is loaded and m_globalRack keeps its
                // previous value.
                return;
            }
        }

        // Without the background-rack feature the file exists on disk but is never acquired or
        // activated.
        if (AppInfo.HasEdition(FeatureFlag.GlobalRack))
        {
            try
            {
                m_globalRack = m_registry.AcquireItem<Rack>(rackFile, null);
            }
            catch (Exception x)
            {
                m_globalRack = null;
                ErrorReported(string.Format(StringTable2.Get(-1952063951), x.Message));
            }
        }

        // Activation happens only after a successful acquire; a failed acquire has already set the
        // field to null.
        if (m_globalRack != null)
        {
            m_registry.ActivateItem(m_globalRack);
            // The background rack's MIDI assignments get the highest possible priority,
            // int.MaxValue.
            m_globalRack.GetMidiAssignments().SetPriority(int.MaxValue);
        }
    }

    /// <summary>
    /// Saves the rack only if it was modified, then deactivates and releases it in the registry;
    /// the field still refers to the released rack afterwards.
    /// </summary>
    private void UnloadGlobalRack()
    {
        if (m_globalRack != null)
        {
            // The save comes before the release so unsaved changes reach the file while the rack
            // is still held.
            m_globalRack.SaveIfModified();
            m_registry.DeactivateItem(m_globalRack, true);
            m_registry.ReleaseItem(m_globalRack, null);
        }
    }

    /// <summary>
    /// Starts the engine, then the scheduler, the network server and the recorder; Deactivate stops
    /// them in the reverse order.
    /// </summary>
    public void StartAudio()
    {
        // On macOS this method returns at once, so the engine is never started here.
        if (Platform.IsOSX)
            return;

        // The engine lock covers the running check and the start, so two callers cannot both start
        // the engine.
        using (m_audioEngine.Lock())
        {
            // A second call while running does nothing, and it also leaves the suspend count and
            // pending flag as they are.
            if (m_audioEngine.IsRunning())
                return;

            // Starting clears any held restart and all suspension, since the engine is being
            // brought up anyway.
            m_restartPending = false;
            m_suspendCount = 0;
            // A failure in any step is reported through ErrorReported instead of thrown, and the
            // steps after it are skipped.
            try
            {
                DebugLog.Error(StringTable2.Get(-1952063798));
                using (DebugLog.BeginScope())
                {
                    m_audioEngine.Start();
                }
                DebugLog.Error(StringTable2.Get(-1952063761));

                DebugLog.Error(StringTable2.Get(-1952063855));
                using (DebugLog.BeginScope())
                {
                    m_scheduler.Activate();
                }
                DebugLog.Error(StringTable2.Get(-1952063820));

                // The network server and the recorder start only after the engine and scheduler
                // are running.
                m_networkServer.Start();
                m_autoRecorder.Activate();
            }
            catch (Exception x)
            {
                // The message includes only the exception text, not the stack.
                ErrorReported(string.Format(StringTable2.Get(-1952063656), x.Message));
            }

            // Runs whether or not the start succeeded, so the engine variables show the real
            // state.
            RefreshEngineStatus();
        }
    }

    /// <summary>
    /// Stops the services and the engine only if the engine is running; the variables are refreshed
    /// in every case.
    /// </summary>
    public void Deactivate()
    {
        using (m_audioEngine.Lock())
        {
            // The order is the reverse of StartAudio: the network server and recorder stop first
            // and the engine last.
            if (m_audioEngine.IsRunning())
            {
                m_networkServer.Stop();
                m_autoRecorder.Deactivate();
                DebugLog.Error(StringTable2.Get(-1952063620));
                m_scheduler.Deactivate();
                DebugLog.Error(StringTable2.Get(-1952063645));
                // The audio core is reset after the scheduler stops and before the engine stops.
                GetAudioEngine().GetAudioCore().Reset();
                DebugLog.Error(StringTable2.Get(-1952063737));
                m_audioEngine.Stop();
                DebugLog.Error(StringTable2.Get(-1952063704));
            }

            // Runs even when the engine was already stopped.
            RefreshEngineStatus();
        }
    }

    /// <summary>
    /// True only inside RestartAudio.
    /// </summary>
    public bool IsRestarting()
    {
        return m_restarting;
    }

    /// <summary>
    /// Restarts only a running engine; a stopped one stays stopped.
    /// </summary>
    public void RestartAudio()
    {
        // Makes a nested call a no-op, for example when a handler raised during Deactivate asks
        // for another restart.
        if (m_restarting)
            return;

        // The flag is set only when a restart really happens.
        if (m_audioEngine.IsRunning())
        {
            try
            {
                m_restarting = true;
                Deactivate();
                StartAudio();
            }
            finally
            {
                // Cleared in finally so a failed restart does not block every later one;
                // StartAudio reports its own failures, so an exception here comes from Deactivate.
                m_restarting = false;
            }
        }
    }

    /// <summary>
    /// Sends all-notes-off so no note keeps sounding after a stop, refreshes the scheduler's timed
    /// nodes, then raises the stopped handlers.
    /// </summary>
    public void NotifyStopped()
    {
        // Dereferences the engine, so this must not be called after Shutdown.
        m_audioEngine.SendAllNotesOff();
        m_scheduler.RefreshTimedNodes();
        if (m_stopped != null)
            m_stopped();
    }

    /// <summary>
    /// Handlers run at the end of NotifyStopped, which CloseDocument also reaches.
    /// </summary>
    public void AddStoppedHandler(Action cb)
    {
        // Thread safe add
        Action c1;
        Action c2;
        // Same compare-and-swap loop as AddSettingsLoadedHandler, retrying until no other thread
        // changed the list in between.
        do
        {
            c1 = m_stopped;
            c2 = (Action)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_stopped, c2, c1) != c1);
    }

    public void RemoveStoppedHandler(Action cb)
    {
        // Thread safe remove
        Action c1;
        Action c2;
        do
        {
            c1 = m_stopped;
            c2 = (Action)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_stopped, c2, c1) != c1);
    }

    /// <summary>
    /// Refreshes the song's states, stops the transport, raises the closing handlers, then runs the
    /// stop sequence; the song itself stays loaded.
    /// </summary>
    public void CloseDocument()
    {
        // Runs before the transport stops, while the song is still live.
        if (m_currentSong != null)
            m_currentSong.RefreshStates();

        if (GetAudioEngine().GetTransport() != null)
            GetAudioEngine().GetTransport().Stop();

        // The closing handlers run before NotifyStopped, so they see the song before
        // all-notes-off.
        if (m_closing != null)
            m_closing();

        // Sends all-notes-off and raises the stopped handlers.
        NotifyStopped();
    }

    public void AddClosingHandler(Action cb)
    {
        // Thread safe add
        Action c1;
        Action c2;
        do
        {
            c1 = m_closing;
            c2 = (Action)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_closing, c2, c1) != c1);
    }

    public void RemoveClosingHandler(Action cb)
    {
        // Thread safe remove
        Action c1;
        Action c2;
        do
        {
            c1 = m_closing;
            c2 = (Action)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_closing, c2, c1) != c1);
    }

    // Get the locations of various subdirectories
    public string GetSongsFolder()
    {
        return m_songsFolder;
    }

    /// <summary>
    /// Empty strings are stored as null, so a blank value from the settings means "no folder"
    /// instead of "".
    /// </summary>
    public void SetSongsFolder(string value)
    {
        // The same rule applies to the racks and set-list folders.
        m_songsFolder = string.IsNullOrEmpty(value) ? null : value;
    }

    public string GetRacksFolder()
    {
        return m_racksFolder;
    }

    public void SetRacksFolder(string value)
    {
        m_racksFolder = string.IsNullOrEmpty(value) ? null : value;
    }

    public string GetSetListsFolder()
    {
        return m_setListsFolder;
    }

    public void SetSetListsFolder(string value)
    {
        m_setListsFolder = string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Unlike the other folders, an empty string is stored unchanged.
    /// </summary>
    [Configurable("MediaFilesFolder")]
    public string MediaFilesFolder
    {
        get { return m_mediaFilesFolder; }
        set { m_mediaFilesFolder = value; }
    }

    /// <summary>
    /// A hidden settings key: reading returns null, so it contributes no value when saved, while a
    /// loaded value sets m_globalRackFile.
    /// </summary>
    [Configurable("GlobalRackFile", IsHidden = true)]
    private string globalRackFile
    {
        // Returning null means the path is never written under this key.
        get { return null; }

        set
        {
            // Sets only the field, without reloading the rack the way SetGlobalRackFile does.
            m_globalRackFile = value;
        }
    }

    // Get the full path to the background rack file
    public string GetGlobalRackFilePath()
    {
        // Null or empty selects BlankRack.json in the data folder; any other value is used as
        // given.
        if (string.IsNullOrEmpty(m_globalRackFile))
            return Path.Combine(GetDataFolder(), "BlankRack.json");
        else
            return m_globalRackFile;
    }

    // Set the path to the currently active background rack
    public void SetGlobalRackFile(string path)
    {
        // Ordinal string comparison, so the same path with different casing still counts as a
        // change and reloads.
        if (m_globalRackFile == path)
            return;

        // The field is set before the reload, because LoadGlobalRack reads the path through
        // GetGlobalRackFilePath.
        m_globalRackFile = path;

        // Reload background rack
        UnloadGlobalRack();
        // Unloading saves the old rack if it was modified; if no file exists at the new path, an
        // empty rack is created there.
        LoadGlobalRack();

        // Notify listeners that the background rack has changed
        if (m_backgroundRackChanged != null)
            m_backgroundRackChanged();
    }

    // Listeners can monitor the background rack file
    public void AddBackgroundRackHandler(Action cb)
    {
        // Thread safe add
        Action c1;
        // Handlers run at the end of SetGlobalRackFile, after the new rack has been loaded.
        Action c2;
        do
        {
            c1 = m_backgroundRackChanged;
            c2 = (Action)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_backgroundRackChanged, c2, c1) != c1);
    }

    public void RemoveBackgroundRackHandler(Action cb)
    {
        // Thread safe remove
        Action c1;
        Action c2;
        do
        {
            c1 = m_backgroundRackChanged;
            c2 = (Action)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_backgroundRackChanged, c2, c1) != c1);
    }

    /// <summary>
    /// A plain persisted flag; LoadSettings turns it on for settings from builds before 3209.
    /// </summary>
    [Configurable("showEnvironmentPortsInRacks")]
    public bool ShowEnvironmentPortsInRacks
    {
        get
        {
            return m_showEnvironmentPortsInRacks;
        }

        set
        {
            m_showEnvironmentPortsInRacks = value;
        }
    }

    /// <summary>
    /// Persisted flag; LoadSettings turns it on for settings from builds before 3209.
    /// </summary>
    [Configurable("showLoopbackPorts")]
    public bool ShowLoopBackPorts
    {
        get { return m_showLoopBackPorts; }
        set { m_showLoopBackPorts = value; }
    }

    /// <summary>
    /// The constructor sets this to true before any settings are loaded.
    /// </summary>
    [Configurable("defaultSoloControlOn")]
    public bool DefaultSoloControlOn
    {
        get { return m_defaultSoloControlOn; }
        set { m_defaultSoloControlOn = value; }
    }

    /// <summary>
    /// The constructor default is OnlyWithKey.
    /// </summary>
    [Configurable("mouseWheelMode")]
    public MouseWheelMode MouseWheelMode
    {
        get { return m_mouseWheelMode; }
        set { m_mouseWheelMode = value; }
    }

    /// <summary>
    /// Not stored in this class: reads and writes go to the serializer's static setting, so it
    /// applies to every later save.
    /// </summary>
    [Configurable("savePreviousVersionOfFiles")]
    public bool SavePreviousVersions
    {
        // Static on Serializer, so a change affects all file saves in the process.
        get { return Serializer.GetSavePreviousVersions(); }
        set { Serializer.SetSavePreviousVersions(value); }
    }

    /// <summary>
    /// Saving writes the current name-to-id map.
    /// </summary>
    [Configurable("defaultStateBehaviours", IsRequired = true)]
    public IDictionary<string, int> DefaultStateBehaviours
    {
        get
        {
            // Returns the shared map itself, not a copy.
            return NameIndex.NameToIdMap;
        }

        // Assigning does nothing, so loaded values never change the map.
        set
        {
        }
    }

    /// <summary>
    /// Plugins added here appear in EnumeratePlugins only if they are set before its first
    /// enumeration, since the result is cached statically.
    /// </summary>
    public IEnumerable<IBindingSource> GetExtraPlugins()
    {
        return m_extraPlugins;
    }

    /// <summary>
    /// Replacing the collection after the first enumeration has no effect on the cached list.
    /// </summary>
    public void SetExtraPlugins(IEnumerable<IBindingSource> value)
    {
        m_extraPlugins = value;
    }

    /// <summary>
    /// Created lazily on first request; the public field may also be assigned from outside, and
    /// that instance is then used instead.
    /// </summary>
    public KeyBindingProvider GetExtensionManager()
    {
        // Not synchronized, so two threads calling at once could each create an instance.
        if (ExtensionManager == null)
            ExtensionManager = new KeyBindingProvider(this);
        return ExtensionManager;
    }

    /// <summary>
    /// An iterator: the cache is built when enumeration starts, not when this method is called.
    /// </summary>
    public IEnumerable<IBindingSource> EnumeratePlugins()
    {
        // Setup built-in binding sources
        if (s_builtInPlugins == null)
        {
            // Built once per process and cached in a static field. Feature checks and extra
            // plugins are read only on this first enumeration.
            s_builtInPlugins = new List<IBindingSource>();
            // Without the bindings feature the cached list stays empty for the rest of the
            // process, and no other feature check matters.
            if (AppInfo.HasEdition(FeatureFlag.Bindings))
            {
                s_builtInPlugins.Add(new SurfaceBindings(this));
                s_builtInPlugins.Add(new ScriptDescriptor());
                s_builtInPlugins.Add(new SurfaceBinding(this));
                s_builtInPlugins.Add(new TransposeController(this));
                s_builtInPlugins.Add(new MetronomeController(this));
                s_builtInPlugins.Add(new TransportBindings(this));
                // The same extension manager instance that GetExtensionManager hands out is part
                // of this list.
                s_builtInPlugins.Add(GetExtensionManager());
                s_builtInPlugins.Add(new BindingSourceProvider(this));
                s_builtInPlugins.Add(new MidiChannelOption(this));
                s_builtInPlugins.Add(new MidiChannelDescriptor(this));
                s_builtInPlugins.Add(new PluginDescriptor2(this));
                s_builtInPlugins.Add(new ItemSource());
                s_builtInPlugins.Add(new DefaultBindingSource());

                // Each optional source is added only when its feature is present, and always after
                // the fixed ones.
                if (AppInfo.HasEdition(FeatureFlag.SetLists))
                {
                    s_builtInPlugins.Add(new SelectionBindingProvider(this));
                }

                if (AppInfo.HasEdition(FeatureFlag.ExtendedBindings))
                {
                    s_builtInPlugins.Add(new BindingProvider(this));
                }

                if (AppInfo.HasEdition(FeatureFlag.Recording))
                {
                    s_builtInPlugins.Add(new RecorderBindings(this));
                }

                if (AppInfo.HasEdition(FeatureFlag.States))
                {
                    s_builtInPlugins.Add(new ProjectPanel(this));
                }

                // Extra sources come last, after all built-in ones.
                if (GetExtraPlugins() != null)
                {
                    s_builtInPlugins.AddRange(GetExtraPlugins());
                }
            }
        }

        // Yields the shared list on each enumeration; it is not copied, so it must not be changed
        // while being enumerated.
        foreach (IBindingSource source in s_builtInPlugins)
        {
            yield return source;
        }
    }

    // Notify listeners that the session has changed
    public void NotifySessionChanged()
    {
        // Pending registry changes are committed only while a song is loaded.
        if (m_currentSong != null)
            m_registry.CommitAll();

        // LoadSettings raises the same handler list without committing anything.
        if (m_sessionChanged != null)
            m_sessionChanged();
    }

    /// <summary>
    /// Handlers run after LoadSettings and on every NotifySessionChanged.
    /// </summary>
    public void AddSessionChangedHandler(Action cb)
    {
        // Thread safe add
        Action c1;
        Action c2;
        do
        {
            c1 = m_sessionChanged;
            c2 = (Action)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_sessionChanged, c2, c1) != c1);
    }

    public void RemoveSessionChangedHandler(Action cb)
    {
        // Thread safe remove
        Action c1;
        Action c2;
        do
        {
            c1 = m_sessionChanged;
            c2 = (Action)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_sessionChanged, c2, c1) != c1);
    }

    /// <summary>
    /// Passing null unloads the song with deactivation; the documents stay empty until another song
    /// is switched in.
    /// </summary>
    public void CloseCurrentSong()
    {
        SwitchSong(null, true);
    }

    // Create a new song
    public void NewSong()
    {
        // The engine lock is held for the whole switch, so audio processing does not see a partly
        // switched song.
        using (m_audioEngine.Lock())
        {
            // Acquiring with a null path and no loader gives a song with no file; SwitchSong then
            // deactivates the old one.
            SwitchSong(m_registry.AcquireItem<SongProject>(null, null), true);
        }
    }

    /// <summary>
    /// Despite the name, imports the rack bundle at sourceFile into targetFile; returns the target
    /// path on success and null after reporting the error.
    /// </summary>
    public string TryRenameSong(string sourceFile, string targetFile)
    {
        try
        {
            // Failures come from the importer and are reported with only their message text.
            RackBundleImporter importer = new RackBundleImporter(sourceFile);
            importer.Import(targetFile);
            return targetFile;
        }
        catch (Exception x)
        {
            // ErrorReported must be assigned, since it is invoked without a null check.
            ErrorReported(x.Message);
            return null;
        }
    }

    /// <summary>
    /// Imports a set list file into targetFile, with overwrite passed to the importer; returns the
    /// target on success and null after reporting.
    /// </summary>
    public string TryWriteFile(string sourceFile, string targetFile, bool overwrite)
    {
        try
        {
            SetlistImporter importer = new SetlistImporter(sourceFile);
            // With overwrite false the importer decides what happens when the target exists, and
            // any exception it throws is reported here.
            importer.Import(targetFile, overwrite);
            return targetFile;
        }
        catch (Exception x)
        {
            ErrorReported(x.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns false without doing anything when a guarded operation is already running, so a set
    /// list switch triggered from inside an open is refused.
    /// </summary>
    public bool OpenSong(string fileName, string stateName)
    {
        // The check and the guard below use the same static guard, so only one open can run at a
        // time.
        if (ReentrancyGuard.IsActive())
            return false;

        // The guard is released on every return path, including the early state-switch return.
        using (new ReentrancyGuard())
        {
            // Already loaded, just switch to the requested state
            if (m_currentSong != null && m_currentSong.GetFilePath() == fileName)
            {
                // The same file opened again does not reload: it sends unload events, switches
                // state if needed, then sends load events. The dispatcher is flushed after each
                // step so they arrive in order.
                m_currentSong.SendUnloadEvents();
                GetAudioEngine().GetDispatcher().Flush();

                // An unknown or null state name gives null, and the song then stays in its current
                // state.
                Scene state = m_currentSong.FindStateByName(stateName);
                // ChangeState is skipped when the requested state is already current.
                if (state != null && m_currentSong.GetCurrentState() != state)
                    m_currentSong.ChangeState(state, MakeCurrentFlags.Reopen);
                GetAudioEngine().GetDispatcher().Flush();

                // Always returns true in this branch, even when no state was switched.
                m_currentSong.SendLoadEvents();
                GetAudioEngine().GetDispatcher().Flush();
                return true;
            }

            // A real load holds the engine lock throughout, so audio never runs against a partly
            // loaded song.
            using (m_audioEngine.Lock())
            {
                DebugLog.Error(StringTable2.Get(-1952063506), new object[] { fileName });
                using (DebugLog.BeginScope())
                {
                    try
                    {
                        // IsLoading reports true between the loading and loaded handlers, and the
                        // finally block always clears it.
                        m_isLoading = true;
                        if (m_loading != null)
                            m_loading();

                        // The outgoing song is deactivated before the new file is read; SwitchSong
                        // is later called with false so this is not done twice.
                        if (m_currentSong != null)
                            m_currentSong.OnDeactivated();

                        // Open song file
                        RackTreeLoader loader = new RackTreeLoader(this);
                        // The loader is passed to the registry so the song's chains can be loaded
                        // after the state is applied.
                        SongProject song = m_registry.AcquireItem<SongProject>(fileName, loader);

                        // Without the states feature the state is never changed during the load.
                        if (AppInfo.HasEdition(FeatureFlag.States))
                        {
                            // The named state is applied with the Load flag; if it is not found,
                            // the current state is applied again so that the load still goes
                            // through ChangeState.
                            Scene state = song.FindStateByName(stateName);
                            if (state != null)
                                song.ChangeState(state, MakeCurrentFlags.Load);
                            else
                                song.ChangeState(song.GetCurrentState(), MakeCurrentFlags.Load);
                        }

                        // The chains load after the state has been chosen.
                        loader.LoadChains();

                        // A song with no entry point or no output is released and rejected; this
                        // goes through the same failure path as a load error.
                        if (song.GetFirstEntryPoint() == null || song.GetFirstOutput() == null)
                        {
                            m_registry.ReleaseItem(song, null);
                            throw new InvalidOperationException(StringTable2.Get(-1952063599));
                        }

                        // false because the old song was already deactivated above.
                        SwitchSong(song, false);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled load is logged but not reported to the user. Like a failure,
                        // it replaces the current song with an empty one instead of keeping the
                        // old one.
                        DebugLog.Error(StringTable2.Get(-1952064439));
                        // The old song was already deactivated, so an empty song is switched in
                        // instead of returning to it.
                        SwitchSong(m_registry.AcquireItem<SongProject>(null, null), false);
                        return false;
                    }
                    catch (Exception x)
                    {
                        // The full exception, stack included, goes to the debug log, while the
                        // user sees only its message.
                        DebugLog.Info(string.Format(StringTable2.Get(-1952064403), fileName, x.ToString()));
                        ErrorReported(string.Format(StringTable2.Get(-1952064403), fileName, x.Message));
                        SwitchSong(m_registry.AcquireItem<SongProject>(null, null), false);
                        return false;
                    }
                    finally
                    {
                        // Runs after the catch blocks, so the loaded handlers fire on success,
                        // cancellation and failure.
                        m_isLoading = false;
                        if (m_loaded != null)
                            m_loaded();
                    }
                }

                // Reached only after a successful load; both catch blocks return false.
                DebugLog.Error(StringTable2.Get(-1952064504));
                return true;
            }
        }
    }

    // Reset the current song to the last one saved
    public void ReloadSong()
    {
        // The registry is asked to duplicate the current song before it is closed, and the
        // reference is kept so its path can be reopened afterwards.
        m_registry.DuplicateItem(m_currentSong);
        // The reference is needed because CloseCurrentSong sets m_currentSong to null.
        SongProject song = m_currentSong;
        // The close, replace and reopen happen inside one registry scope.
        using (m_registry.BeginScope())
        {
            // Closes with deactivation, as CloseCurrentSong always passes true.
            CloseCurrentSong();
            try
            {
                // The registry entry for the old song is replaced before the file is opened again.
                m_registry.ReplaceItem(song, null);
                // OpenSong catches its own load errors and returns false; the catch below handles
                // only exceptions thrown outside that.
                OpenSong(song.GetFilePath(), null);
            }
            catch (Exception x)
            {
                DebugLog.Info(string.Format(StringTable2.Get(-1952064403), song.GetFilePath(), x.ToString()));
                SwitchSong(m_registry.AcquireItem<SongProject>(null, null), false);
                ErrorReported(string.Format(StringTable2.Get(-1952064403), song.GetFilePath(), x.Message));
            }
        }
    }

    /// <summary>
    /// Handlers run at the start of every real load in OpenSong, before the outgoing song is
    /// deactivated.
    /// </summary>
    public void AddLoadingHandler(Action cb)
    {
        // Thread safe add
        Action c1;
        Action c2;
        do
        {
            c1 = m_loading;
            c2 = (Action)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_loading, c2, c1) != c1);
    }

    public void RemoveLoadingHandler(Action cb)
    {
        // Thread safe remove
        Action c1;
        Action c2;
        do
        {
            c1 = m_loading;
            c2 = (Action)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_loading, c2, c1) != c1);
    }

    /// <summary>
    /// Handlers run in OpenSong's finally block, whether the load succeeded or not.
    /// </summary>
    public void AddLoadedHandler(Action cb)
    {
        // Thread safe add
        Action c1;
        Action c2;
        do
        {
            c1 = m_loaded;
            c2 = (Action)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_loaded, c2, c1) != c1);
    }

    public void RemoveLoadedHandler(Action cb)
    {
        // Thread safe remove
        Action c1;
        Action c2;
        do
        {
            c1 = m_loaded;
            c2 = (Action)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_loaded, c2, c1) != c1);
    }

    /// <summary>
    /// True only between the loading and loaded handlers of OpenSong.
    /// </summary>
    public bool IsLoading()
    {
        return m_isLoading;
    }

    /// <summary>
    /// Makes a new song and loads the rack file into it; returns false without effect when the
    /// rack-import feature is missing.
    /// </summary>
    public bool TryInsertSong(string rackFile)
    {
        // Checked before the lock, so nothing changes when the feature is absent.
        if (!AppInfo.HasEdition(FeatureFlag.RackImport))
            return false;

        using (m_audioEngine.Lock())
        {
            // NewSong takes the same lock again inside this one, which assumes the lock can be
            // entered more than once by the same thread.
            NewSong();
            GetCurrentSong().LoadRackFile(rackFile);
            // The undo history is reset so the rack load cannot be undone.
            GetCurrentSong().GetUndoManager().Reset();
        }
        return true;
    }

    /// <summary>
    /// Calls from songs that are not current are ignored.
    /// </summary>
    public void NotifySongChanged(SongProject song)
    {
        // Reference comparison, so only the exact current instance counts.
        if (GetCurrentSong() == song)
        {
            m_songChanged();
        }
    }

    /// <summary>
    /// Saves the current song, optionally as a copy. Returns true on success; any failure is
    /// reported and gives false.
    /// </summary>
    public bool RenameCurrentSong(string fileName, bool saveCopy)
    {
        try
        {
            using (m_audioEngine.Lock())
            {
                DebugLog.Error(StringTable2.Get(-1952064454), new object[] { m_currentSong.GetFilePath(), fileName, saveCopy });
                // A null name means "save in place": the song is saved to its own path, and
                // renamed stays false.
                if (fileName == null)
                    fileName = m_currentSong.GetFilePath();

                // Ordinal comparison; only a path that really differs raises the song changed
                // handlers below.
                bool renamed = fileName != m_currentSong.GetFilePath();
                // With saveCopy the second argument is false, and the song keeps its old path
                // after the file is written.
                m_currentSong.SaveAs(fileName, !saveCopy);
                // Linked items are processed after each save, whether or not it was a copy.
                m_currentSong.ProcessLinkedItems();
                // Only a real rename or save-in-place updates the path, commits the modified state
                // and moves the set list selection.
                if (!saveCopy)
                {
                    m_currentSong.SetFilePath(fileName);
                    if (renamed && m_songChanged != null)
                        m_songChanged();
                    GetCurrentSong().CommitModified();
                    // Keeps the set list pointing at the song's new path.
                    if (m_currentSetList != null && m_currentSong != null)
                        m_currentSetList.SetCurrentByName(m_currentSong.GetFilePath());
                }
                return true;
            }
        }
        catch (Exception x)
        {
            // fileName here may be the resolved path, since a null name was replaced above.
            ErrorReported(string.Format(Localizer.Localize(StringTable2.Get(-1952064259)), fileName, x.Message));
            return false;
        }
    }

    /// <summary>
    /// Shared tracker whose change handlers include the constructor's RefreshTransposeStatus.
    /// </summary>
    public ChangeNotifier GetTransposeTracker()
    {
        return m_transposeTracker;
    }

    /// <summary>
    /// Handler for the current song's first entry point; without a song the tracker is set to 0.
    /// </summary>
    private void UpdateTranspose()
    {
        // Assumes a loaded song always has a first entry point; OpenSong rejects songs without
        // one.
        m_transposeTracker.SetValue(GetCurrentSong() == null ? 0 : GetCurrentSong().GetFirstEntryPoint().Transpose);
    }

    /// <summary>
    /// Handlers receive the previous song, which may be null; the new one is available from
    /// GetCurrentSong.
    /// </summary>
    public void AddDocumentSwitchedHandler(Action<SongProject> cb)
    {
        // Thread safe add
        Action<SongProject> c1;
        Action<SongProject> c2;
        do
        {
            c1 = m_documentSwitched;
            c2 = (Action<SongProject>)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_documentSwitched, c2, c1) != c1);
    }

    public void RemoveDocumentSwitchedHandler(Action<SongProject> cb)
    {
        // Thread safe remove
        Action<SongProject> c1;
        Action<SongProject> c2;
        do
        {
            c1 = m_documentSwitched;
            c2 = (Action<SongProject>)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_documentSwitched, c2, c1) != c1);
    }

    /// <summary>
    /// Handlers run on every switch, on a rename of the current song, and from NotifySongChanged.
    /// The constructor registers RefreshSongStatus here.
    /// </summary>
    public void AddSongChangedHandler(Action cb)
    {
        // Thread safe add
        Action c1;
        Action c2;
        do
        {
            c1 = m_songChanged;
            c2 = (Action)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_songChanged, c2, c1) != c1);
    }

    public void RemoveSongChangedHandler(Action cb)
    {
        // Thread safe remove
        Action c1;
        Action c2;
        do
        {
            c1 = m_songChanged;
            c2 = (Action)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_songChanged, c2, c1) != c1);
    }

    public Rack GetGlobalRack()
    {
        return m_globalRack;
    }

    public SongProject GetCurrentSong()
    {
        return m_currentSong;
    }

    /// <summary>
    /// Central song swap. The new song is subscribed and activated before the old one is
    /// unsubscribed and unloaded, with the dispatcher suspended in between, and the old song is
    /// released only after the notifications.
    /// </summary>
    private void SwitchSong(SongProject song, bool deactivate)
    {
        // Switching to the same instance, including null to null, does nothing and raises no
        // handlers.
        if (m_currentSong == song)
            return;

        // A null target is logged with a fixed name in place of a file name.
        DebugLog.Error(StringTable2.Get(-1952064360), new object[] { song == null ? StringTable2.Get(-1952064328) : song.GetFileName() });

        // The transport is stopped before any state of the old song changes.
        if (GetAudioEngine().GetTransport() != null)
            GetAudioEngine().GetTransport().Stop();

        using (DebugLog.BeginScope())
        {
            // The old song applies its current-state bindings before it is taken down.
            SongProject oldSong = m_currentSong;
            if (oldSong != null)
                oldSong.ApplyCurrentStateBindings();

            // The whole switch is one scheduler batch, ended only after the old song is
            // deactivated in the registry.
            m_scheduler.BeginBatch(StringTable2.Get(-1952064339));

            // The old song is flushed only when it has a change batch; it is deactivated only when
            // the caller asks for it, since OpenSong has already done that.
            if (oldSong != null && oldSong.GetChangeBatch() != null)
            {
                if (deactivate)
                    oldSong.OnDeactivated();
                m_audioEngine.GetDispatcher().Flush();
            }

            // The dispatcher stays suspended until the finally block, so events raised mid-switch
            // are not dispatched while two songs are half attached.
            m_audioEngine.GetDispatcher().SetSuspended(true);
            try
            {
                // From here on GetCurrentSong returns the new song, so the handlers below and the
                // variable lambdas see it.
                m_currentSong = song;

                // The new song is subscribed and activated before the old one is unloaded.
                if (m_currentSong != null)
                {
                    m_currentSong.SubscribeCurrentStateChanged(OnCurrentStateChanged);
                    m_currentSong.SubscribeStateRemoved(OnStateRemoved);
                    m_currentSong.SubscribeStateChanged(OnStateChanged);
                    m_currentSong.GetFirstEntryPoint().AddTransposeChangedHandler(UpdateTranspose);
                    m_registry.ActivateItem(m_currentSong);
                }

                // Every handler attached when the song became current is removed, so the old song
                // no longer calls back into this controller.
                if (oldSong != null)
                {
                    oldSong.UnsubscribeStateChanged(OnStateChanged);
                    oldSong.UnsubscribeStateRemoved(OnStateRemoved);
                    oldSong.UnsubscribeCurrentStateChanged(OnCurrentStateChanged);
                    oldSong.GetFirstEntryPoint().RemoveTransposeChangedHandler(UpdateTranspose);
                    oldSong.OnUnloaded();
                }

                // Reads the new song's first entry point, or 0 with no song.
                UpdateTranspose();

                // Notify listeners
                if (m_documentSwitched != null)
                    m_documentSwitched(oldSong);
                // Refreshes the song variables through RefreshSongStatus, among any other
                // handlers.
                if (m_songChanged != null)
                    m_songChanged();

                RefreshTransposeStatus();

                // The old song is deactivated in the registry only after listeners have seen the
                // new song.
                if (oldSong != null)
                    m_registry.DeactivateItem(oldSong, false);

                // Ends the batch started above; the old song is released after this.
                m_scheduler.EndBatch();

                // Release comes last, after all handlers have run.
                if (oldSong != null)
                    m_registry.ReleaseItem(oldSong, null);

                // Moves the set list selection to the new song's path; with a null song the
                // selection is left alone.
                if (m_currentSetList != null && m_currentSong != null)
                    m_currentSetList.SetCurrentByName(m_currentSong.GetFilePath());
            }
            finally
            {
                // Runs even if a step above throws, so the dispatcher never stays suspended.
                m_audioEngine.GetDispatcher().SetSuspended(false);
            }
        }

        // Done after the dispatcher is resumed; the update runs later, through the action queue.
        ScheduleEnabledItemsUpdate();
        DebugLog.Error(StringTable2.Get(-1952064165));
    }

    /// <summary>
    /// A state change refreshes the state variables and informs the open set list.
    /// </summary>
    private void OnCurrentStateChanged(Scene state)
    {
        RefreshSelectionStatus();
        if (m_currentSetList != null)
            m_currentSetList.RaiseStateChanged();
    }

    /// <summary>
    /// Editing a state refreshes the variables only; the set list is not informed.
    /// </summary>
    private void OnStateChanged(int index, Scene state)
    {
        RefreshSelectionStatus();
    }

    /// <summary>
    /// A removal is treated like a current-state change, because the names and counts shown may
    /// shift.
    /// </summary>
    private void OnStateRemoved(int index, Scene state)
    {
        RefreshSelectionStatus();
        if (m_currentSetList != null)
            m_currentSetList.RaiseStateChanged();
    }

    /// <summary>
    /// Only the transpose variable is notified; it reads the tracker value set by UpdateTranspose.
    /// </summary>
    private void RefreshTransposeStatus()
    {
        GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952065429));
    }

    // Close the set list
    public void CloseSetList()
    {
        SwitchSetList(null);
    }

    // Create a new set list
    public void NewSetList()
    {
        // Without the set-list feature, no set list is created and the current one stays.
        if (!AppInfo.HasEdition(FeatureFlag.SetLists))
            return;

        SwitchSetList(new SetListModel());
    }

    /// <summary>
    /// Loads a set list file and switches to it; on failure reports the error, switches to a new
    /// empty set list, and returns false.
    /// </summary>
    public bool TryOpenSetList(string fileName)
    {
        if (!AppInfo.HasEdition(FeatureFlag.SetLists))
            return false;

        DebugLog.Error(StringTable2.Get(-1952064191), new object[] { fileName });
        using (DebugLog.BeginScope())
        {
            try
            {
                using (m_audioEngine.Lock())
                {
                    // An empty name becomes null, so a new set list reads from no file.
                    if (string.IsNullOrEmpty(fileName))
                        fileName = null;

                    // The model is loaded fully before it replaces the current one, so a read
                    // error leaves the old set list current until the catch replaces it.
                    SetListModel setList = new SetListModel();
                    setList.ResetFromFile(fileName);
                    setList.SetFilePath(fileName);
                    SwitchSetList(setList);
                }
            }
            catch (Exception x)
            {
                // NewSetList also checks the feature, which already passed above.
                ErrorReported(string.Format(StringTable2.Get(-1952064156), fileName, x.Message));
                NewSetList();
                return false;
            }
        }

        DebugLog.Error(StringTable2.Get(-1952064193));
        return true;
    }

    /// <summary>
    /// Saves the current set list, optionally as a copy; the flow and the null-name rule match
    /// RenameCurrentSong.
    /// </summary>
    public bool RenameSetList(string fileName, bool saveCopy)
    {
        using (m_audioEngine.Lock())
        {
            DebugLog.Error(StringTable2.Get(-1952064219), new object[] { fileName, saveCopy });
            try
            {
                // A null name saves to the existing path; this dereferences m_currentSetList, and
                // any exception there is reported below.
                if (fileName == null)
                    fileName = m_currentSetList.GetFilePath();

                // Ordinal comparison; only a different path raises the modified handlers.
                bool renamed = fileName != m_currentSetList.GetFilePath();
                // With saveCopy the second argument is false, so the model's path is not changed.
                m_currentSetList.OpenFile(fileName, !saveCopy);
                if (!saveCopy)
                {
                    m_currentSetList.SetFilePath(fileName);
                    if (renamed && m_setListModified != null)
                        m_setListModified();
                    // Clears the busy flag only after a real save.
                    GetCurrentSetList().SetBusy(false);
                }
                return true;
            }
            catch (Exception x)
            {
                ErrorReported(string.Format(Localizer.Localize(StringTable2.Get(-1952064062)), fileName, x.Message));
                return false;
            }
        }
    }

    /// <summary>
    /// Handlers receive the previous set list, which may be null; the new one comes from
    /// GetCurrentSetList.
    /// </summary>
    public void AddSetListSwitchedHandler(Action<SetListModel> cb)
    {
        // Thread safe add
        Action<SetListModel> c1;
        Action<SetListModel> c2;
        do
        {
            c1 = m_setListSwitched;
            c2 = (Action<SetListModel>)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_setListSwitched, c2, c1) != c1);
    }

    public void RemoveSetListSwitchedHandler(Action<SetListModel> cb)
    {
        // Thread safe remove
        Action<SetListModel> c1;
        Action<SetListModel> c2;
        do
        {
            c1 = m_setListSwitched;
            c2 = (Action<SetListModel>)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_setListSwitched, c2, c1) != c1);
    }

    /// <summary>
    /// Handlers run on every set list switch and on a rename. The constructor registers
    /// RefreshSetListFileStatus here.
    /// </summary>
    public void AddSetListModifiedHandler(Action cb)
    {
        // Thread safe add
        Action c1;
        Action c2;
        do
        {
            c1 = m_setListModified;
            c2 = (Action)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_setListModified, c2, c1) != c1);
    }

    public void RemoveSetListModifiedHandler(Action cb)
    {
        // Thread safe remove
        Action c1;
        Action c2;
        do
        {
            c1 = m_setListModified;
            c2 = (Action)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_setListModified, c2, c1) != c1);
    }

    public SetListModel GetCurrentSetList()
    {
        return m_currentSetList;
    }

    /// <summary>
    /// Swaps the current set list: detaches the old one, raises handlers, attaches the new one,
    /// then moves preloading from the old list to the new one.
    /// </summary>
    private void SwitchSetList(SetListModel setList)
    {
        // Switching to the same instance, including null to null, does nothing.
        if (m_currentSetList == setList)
            return;

        DebugLog.Error(StringTable2.Get(-1952064102), new object[] { setList == null ? StringTable2.Get(-1952064074) : setList.GetDisplayName() });
        using (DebugLog.BeginScope())
        {
            // The handler is removed from the old list before the field changes, so it cannot
            // raise a refresh for a list that is no longer current.
            if (m_currentSetList != null)
                m_currentSetList.RemoveCurrentSongChangedHandler(OnSetListItemChanged);

            // The old list is kept because the handlers and the preload step below still need it.
            SetListModel oldSetList = m_currentSetList;
            m_currentSetList = setList;

            // Notify listeners
            if (m_setListSwitched != null)
                m_setListSwitched(oldSetList);
            if (m_setListModified != null)
                m_setListModified();

            if (m_currentSetList != null)
            {
                // Changes in the active item refresh the set list variables.
                m_currentSetList.AddCurrentSongChangedHandler(OnSetListItemChanged);
                // The set list asks before it switches song: the song is opened, and a failed open
                // keeps the old song current.
                m_currentSetList.CanSetCurrent = (kind, song, undoName) => OpenSong(song.GetSongFile(), null);
            }

            // Ending the old preload and starting the new one happen inside one registry scope.
            using (m_registry.BeginScope())
            {
                // Ends the old list's preload whether or not it was preloading.
                if (oldSetList != null)
                    oldSetList.EndPreload();
                // Preloading starts only if the new list is already marked for it.
                if (m_currentSetList != null && m_currentSetList.IsPreloading())
                    m_currentSetList.BeginPreload();
            }
        }

        DebugLog.Error(StringTable2.Get(-1952064085));
    }

    /// <summary>
    /// The index and item are ignored; every change refreshes all the per-item variables.
    /// </summary>
    private void OnSetListItemChanged(int index, ColoredItemBase item)
    {
        RefreshSetListStatus();
    }

    /// <summary>
    /// Returns the plugin library; ReloadRacks loads plugins through it.
    /// </summary>
    public PluginLibrary GetCommandRouter()
    {
        return m_pluginLibrary;
    }

    public DebugFlags GetDebugFlags()
    {
        return m_debugFlags;
    }

    /// <summary>
    /// Applies the new flags to the debug log at once, not just at the next start.
    /// </summary>
    public void SetDebugFlags(DebugFlags value)
    {
        m_debugFlags = value;
        // The same call Start makes after loading the flags from the settings.
        DebugLog.ApplyFlags(m_debugFlags);
    }

    /// <summary>
    /// Saving writes the current id; assigning does nothing, so Start reads the id from the
    /// dictionary and sets it through SetLicenseId instead.
    /// </summary>
    [Configurable("licenseId")]
    public long LicenseIdSerialization
    {
        get { return m_licenseId; }
        // An empty setter, so populating the settings cannot change the id.
        set { }
    }

    public long GetLicenseId()
    {
        return m_licenseId;
    }

    /// <summary>
    /// Stores the value only; nothing else is refreshed.
    /// </summary>
    public void SetLicenseId(long value)
    {
        m_licenseId = value;
    }

    /// <summary>
    /// Reading returns the running build's full version, so each save records the current version;
    /// assigning stores the value that was loaded.
    /// </summary>
    [Configurable("lastRunVersion")]
    public string RunningVersion
    {
        // The getter does not read m_lastRunVersion, so saving never writes back the old value.
        get { return AppInfo.GetFullVersion(); }
        // The loaded value is what GetLastRunBuild parses for the upgrade checks in LoadSettings.
        set { m_lastRunVersion = value; }
    }

    /// <summary>
    /// Despite its name, returns the version that last wrote the settings, not the running one.
    /// </summary>
    public string GetRunningVersion()
    {
        return m_lastRunVersion;
    }

    // Build number of the version that last wrote the settings
    private int GetLastRunBuild()
    {
        // No recorded version counts as build 0, which every caller treats as "unknown" and skips.
        if (m_lastRunVersion == null)
            return 0;

        // The build is taken after the last dot; for example "3.0.0.3209" gives 3209.
        int dot = m_lastRunVersion.LastIndexOf('.');
        if (dot < 0)
            return 0;

        int build;
        // A non-numeric tail such as "1.2.beta" fails the parse and gives 0, as does a string with
        // no dot.
        if (int.TryParse(m_lastRunVersion.Substring(dot + 1), out build))
            return build;

        // Callers treat 0 as unknown, so the upgrade and backup steps are skipped.
        return 0;
    }

    /// <summary>
    /// Runs queued actions in FIFO order. If a guarded operation is running, the whole drain is
    /// posted to run later instead of running inside it.
    /// </summary>
    public void ProcessPendingActions()
    {
        // Posting the drain instead of running it keeps queued actions out of an ongoing song
        // open.
        if (ReentrancyGuard.IsActive())
        {
            ReentrancyGuard.Post(ProcessPendingActions);
            return;
        }

        // The count is checked again on each pass, so actions queued by a running action are
        // drained in the same call.
        while (m_pendingActions.Count > 0)
        {
            Action action = m_pendingActions[0];
            // The action is removed before it runs, so an exception it throws does not leave it at
            // the head of the queue to run again.
            m_pendingActions.RemoveAt(0);
            action();
        }
    }

    /// <summary>
    /// Drops a pending prompt callback without running it.
    /// </summary>
    public void ClearDeferredAction()
    {
        m_deferredAction = null;
    }

    /// <summary>
    /// Clears the slot before invoking, so the action may set a new deferred action without it
    /// being lost.
    /// </summary>
    public void InvokeDeferredAction()
    {
        Action action = m_deferredAction;
        // A second call does nothing, because the slot is already empty.
        m_deferredAction = null;
        if (action != null)
            action();
    }

    /// <summary>
    /// With a prompt the callback waits in the single deferred slot until InvokeDeferredAction;
    /// without one it is queued like QueueAction.
    /// </summary>
    public void RequestFile(bool promptForFile, string title, string fileName, Action callback)
    {
        // Only one prompt can be pending: a new prompting request replaces the stored callback.
        if (promptForFile)
        {
            // Stored before FileRequested is raised, so the user interface may call
            // InvokeDeferredAction from inside that handler.
            m_deferredAction = callback;
            FileRequested(title, fileName);
            return;
        }

        // Goes to the same queue and callback as QueueAction.
        m_pendingActions.Add(callback);
        ProcessRequested();
    }

    /// <summary>
    /// Appends to the FIFO queue and asks the host to process it; ProcessRequested must be
    /// assigned.
    /// </summary>
    public void QueueAction(Action action)
    {
        m_pendingActions.Add(action);
        ProcessRequested();
    }

    /// <summary>
    /// Returns the recorder created in the constructor, which is also registered as a persisted
    /// object.
    /// </summary>
    public AutoRecorder GetAutosaveService()
    {
        return m_autoRecorder;
    }

    /// <summary>
    /// A plain holder for the user interface: this class stores the value and reads nothing from
    /// it.
    /// </summary>
    public ILoadProgress GetActiveLayout()
    {
        return m_activeLayout;
    }

    public void SetActiveLayout(ILoadProgress value)
    {
        m_activeLayout = value;
    }

    /// <summary>
    /// Three persisted flags for whether navigation wraps at the end of the set list, the song's
    /// states and a rack's states; this class only stores them.
    /// </summary>
    [Configurable("wrapAtEndOfSetList")]
    public bool WrapAtEndOfSetList
    {
        get { return m_wrapAtEndOfSetList; }
        set { m_wrapAtEndOfSetList = value; }
    }

    /// <summary>
    /// Persisted flag with no logic here.
    /// </summary>
    [Configurable("wrapAtEndOfSongStates")]
    public bool WrapAtEndOfSongStates
    {
        get { return m_wrapAtEndOfSongStates; }
        set { m_wrapAtEndOfSongStates = value; }
    }

    /// <summary>
    /// Persisted flag with no logic here.
    /// </summary>
    [Configurable("wrapAtEndOfRackStates")]
    public bool WrapAtEndOfRackStates
    {
        get { return m_wrapAtEndOfRackStates; }
        set { m_wrapAtEndOfRackStates = value; }
    }

    // Find a gain curve by name, falling back to the default one
    public TimelineRulerConfig FindGainCurve(string name)
    {
        // Falls back in four steps: the exact name, then a fixed default curve name, then the
        // first loaded curve, then the shared TimelineRulerConfig instance, so the result is never
        // null.
        TimelineRulerConfig curve = GetGainCurves().FirstOrDefault(x => x.Name == name);
        // Example: an unknown name such as "Custom" falls to the default name, and if no curve has
        // that name either, to the first curve loaded.
        if (curve == null)
            curve = GetGainCurves().FirstOrDefault(x => x.Name == StringTable2.Get(-1952067372));
        // With no curves loaded at all the shared instance is used.
        if (curve == null)
            curve = GetGainCurves().FirstOrDefault();
        // GetGainCurves must not be null here, so the curve lists have to be loaded first.
        if (curve == null)
            curve = TimelineRulerConfig.GetInstance();
        return curve;
    }

    /// <summary>
    /// Setting the name also resolves the curve through FindGainCurve, so the stored curve may
    /// differ from the name given.
    /// </summary>
    [Configurable("primaryGainControlCurve")]
    public string PrimaryGainControlCurveName
    {
        get
        {
            return m_primaryGainCurveName;
        }
        set
        {
            m_primaryGainCurveName = value;
            // The name is kept as given even when a fallback curve was chosen, so the user's
            // choice survives until that curve exists.
            m_primaryGainCurve = FindGainCurve(value);
            // Only the primary gain and level meter curves raise change handlers; the MIDI curve
            // does not.
            if (m_primaryGainChanged != null)
                m_primaryGainChanged();
        }
    }

    /// <summary>
    /// Resolves the curve like the other two names but raises no handler.
    /// </summary>
    [Configurable("midiGainControlCurve")]
    public string MidiGainControlCurveName
    {
        get
        {
            return m_midiGainCurveName;
        }
        set
        {
            m_midiGainCurveName = value;
            // Depends on the loaded curve list in the same way as the other setters.
            m_midiGainCurve = FindGainCurve(value);
        }
    }

    /// <summary>
    /// Resolves the curve and raises the level meter handlers.
    /// </summary>
    [Configurable("levelMeterControlCurve")]
    public string LevelMeterControlCurveName
    {
        get
        {
            return m_levelMeterCurveName;
        }
        set
        {
            m_levelMeterCurveName = value;
            m_levelMeterCurve = FindGainCurve(value);
            if (m_levelMeterChanged != null)
                m_levelMeterChanged();
        }
    }

    /// <summary>
    /// Handlers run whenever PrimaryGainControlCurveName is assigned, including the reassignment at
    /// the end of LoadGainCurves.
    /// </summary>
    public void AddPrimaryGainChangedHandler(Action cb)
    {
        // Thread safe add
        Action c1;
        Action c2;
        do
        {
            c1 = m_primaryGainChanged;
            c2 = (Action)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_primaryGainChanged, c2, c1) != c1);
    }

    public void RemovePrimaryGainChangedHandler(Action cb)
    {
        // Thread safe remove
        Action c1;
        Action c2;
        do
        {
            c1 = m_primaryGainChanged;
            c2 = (Action)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_primaryGainChanged, c2, c1) != c1);
    }

    public void AddLevelMeterChangedHandler(Action cb)
    {
        // Thread safe add
        Action c1;
        Action c2;
        do
        {
            c1 = m_levelMeterChanged;
            c2 = (Action)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_levelMeterChanged, c2, c1) != c1);
    }

    public void RemoveLevelMeterChangedHandler(Action cb)
    {
        // Thread safe remove
        Action c1;
        Action c2;
        do
        {
            c1 = m_levelMeterChanged;
            c2 = (Action)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_levelMeterChanged, c2, c1) != c1);
    }

    public TimelineRulerConfig GetPrimaryGainCurve()
    {
        return m_primaryGainCurve;
    }

    public TimelineRulerConfig GetLevelMeterCurve()
    {
        return m_levelMeterCurve;
    }

    public TimelineRulerConfig GetMidiGainCurve()
    {
        return m_midiGainCurve;
    }

    /// <summary>
    /// Null until Start has run LoadGainCurves.
    /// </summary>
    public List<TimelineRulerConfig> GetGainCurves()
    {
        return m_gainCurves;
    }

    /// <summary>
    /// Loads every curve file found, reporting unreadable ones, then resolves the three selected
    /// names against the result.
    /// </summary>
    private void LoadGainCurves()
    {
        // Files beside the executable replace external files with the same base name; see
        // GetResourceFiles.
        Dictionary<string, string> files = GetResourceFiles(StringTable2.Get(-1952062899));
        // Keyed by curve name, so two files declaring the same name leave only the last one read.
        Dictionary<string, TimelineRulerConfig> curves = new Dictionary<string, TimelineRulerConfig>();
        foreach (KeyValuePair<string, string> file in files)
        {
            try
            {
                // A bad file is reported and skipped; the remaining files still load.
                TimelineRulerConfig curve = Serializer.Load<TimelineRulerConfig>(file.Value, SerializeOptions.None);
                // A curve with a blank name takes its file's base name; for example Linear.json
                // becomes "Linear".
                if (string.IsNullOrWhiteSpace(curve.Name))
                    curve.Name = file.Key;
                curve.SetTag(file.Value);
                // The file path is stored as the tag, and an entry for the same name replaces the
                // earlier one.
                curves[curve.Name] = curve;
            }
            catch (Exception x)
            {
                // ErrorReported must be assigned before Start for this report.
                ErrorReported(string.Format(StringTable2.Get(-1952062861), file.Value, x.Message));
            }
        }

        // Must be assigned before the setter calls below, because FindGainCurve reads this list.
        m_gainCurves = curves.Values.ToList();

        // Resolve the selected curves
        PrimaryGainControlCurveName = m_primaryGainCurveName;
        // Reassigning the stored names runs the property setters, turning them into curve objects,
        // and raises the primary gain and level meter handlers.
        MidiGainControlCurveName = m_midiGainCurveName;
        LevelMeterControlCurveName = m_levelMeterCurveName;
    }

    /// <summary>
    /// The constructor sets this to a subfolder of the user data path; it is separate from the
    /// external resource folder that the lookups below use.
    /// </summary>
    public string GetResourceFolder()
    {
        return m_resourceFolder;
    }

    /// <summary>
    /// Stores the value unchanged, without the empty-to-null rule the other folders use.
    /// </summary>
    public void SetResourceFolder(string value)
    {
        m_resourceFolder = value;
    }

    /// <summary>
    /// Set during Start from the settings or from a folder beside the executable; it may be null.
    /// </summary>
    public string GetExternalResourceFolder()
    {
        return m_externalResourceFolder;
    }

    // Find a resource file, first in the external resource folder then beside the executable
    public string FindResourceFile(string name)
    {
        // Returns the first existing file, external folder first; null means not found, and any
        // exception (for example a malformed name) also gives null.
        try
        {
            string path;
            // When no external folder is set, only the executable's folder is searched.
            if (!string.IsNullOrEmpty(m_externalResourceFolder))
            {
                path = Path.Combine(m_externalResourceFolder, name);
                if (File.Exists(path))
                    return path;
            }

            // Uses the entry assembly's location, the same base used during Start.
            string exeFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            path = Path.Combine(exeFolder, name);
            if (File.Exists(path))
                return path;

            // null rather than an exception, so callers must check the result.
            return null;
        }
        catch
        {
            // Every exception is mapped to null, the same as a missing file.
            return null;
        }
    }

    /// <summary>
    /// Same search as FindResourceFile but for folders; any exception gives null.
    /// </summary>
    public string FindResourceFolder(string name)
    {
        try
        {
            string path;
            if (!string.IsNullOrEmpty(m_externalResourceFolder))
            {
                path = Path.Combine(m_externalResourceFolder, name);
                if (Directory.Exists(path))
                    return path;
            }

            string exeFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            path = Path.Combine(exeFolder, name);
            if (Directory.Exists(path))
                return path;

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gathers matching files from both places, keyed by base name. The executable folder is read
    /// second, so a same-named file there replaces the external one, the opposite of
    /// FindResourceFile's order.
    /// </summary>
    public Dictionary<string, string> GetResourceFiles(string pattern)
    {
        Dictionary<string, string> result = new Dictionary<string, string>();
        // Example: external "Soft.json" and executable "Soft.json" leave the key "Soft" mapped to
        // the executable copy.
        if (!string.IsNullOrEmpty(m_externalResourceFolder))
        {
            foreach (string file in FileSystemHelpers.EnumerateFilesSafe(m_externalResourceFolder, pattern))
            {
                result[Path.GetFileNameWithoutExtension(file)] = file;
            }
        }

        // Each read goes through the safe enumerator, so a missing folder adds nothing.
        string exeFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        foreach (string file in FileSystemHelpers.EnumerateFilesSafe(exeFolder, pattern))
        {
            // The indexer overwrites, so a duplicate base name keeps the last path.
            result[Path.GetFileNameWithoutExtension(file)] = file;
        }
        return result;
    }

    /// <summary>
    /// Same merge as GetResourceFiles for subfolders; the executable folder wins a name clash.
    /// </summary>
    public Dictionary<string, string> GetResourceFolders(string pattern)
    {
        Dictionary<string, string> result = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(m_externalResourceFolder))
        {
            foreach (string folder in FileSystemHelpers.EnumerateSubdirectories(m_externalResourceFolder, pattern))
            {
                result[Path.GetFileNameWithoutExtension(folder)] = folder;
            }
        }

        string exeFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        foreach (string folder in FileSystemHelpers.EnumerateSubdirectories(exeFolder, pattern))
        {
            result[Path.GetFileNameWithoutExtension(folder)] = folder;
        }
        return result;
    }

    /// <summary>
    /// Files come first and folders are merged over them, so a folder wins when a file and a folder
    /// share a base name.
    /// </summary>
    public Dictionary<string, string> GetAllResources(string pattern)
    {
        Dictionary<string, string> result = GetResourceFiles(pattern);
        foreach (KeyValuePair<string, string> folder in GetResourceFolders(pattern))
        {
            // Overwrites the file entry for that key.
            result[folder.Key] = folder.Value;
        }
        return result;
    }

    /// <summary>
    /// Handlers receive the list collected when the queued update runs.
    /// </summary>
    public void AddEnabledItemsHandler(Action<List<MidiRoute>> cb)
    {
        // Thread safe add
        Action<List<MidiRoute>> c1;
        Action<List<MidiRoute>> c2;
        do
        {
            c1 = m_enabledItemsChanged;
            c2 = (Action<List<MidiRoute>>)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_enabledItemsChanged, c2, c1) != c1);
    }

    public void RemoveEnabledItemsHandler(Action<List<MidiRoute>> cb)
    {
        // Thread safe remove
        Action<List<MidiRoute>> c1;
        Action<List<MidiRoute>> c2;
        do
        {
            c1 = m_enabledItemsChanged;
            c2 = (Action<List<MidiRoute>>)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_enabledItemsChanged, c2, c1) != c1);
    }

    /// <summary>
    /// A null document gives no routes; otherwise only MIDI routes that are enabled and set to show
    /// their key range are kept.
    /// </summary>
    private IEnumerable<MidiRoute> GetEnabledRoutes(RackDocument document)
    {
        if (document == null)
            return Enumerable.Empty<MidiRoute>();

        // Lazy: the filter runs when the result is enumerated.
        return document.GetAllRoutes().OfType<MidiRoute>().Where(x => x.Enabled && x.GetShowKeyRange());
    }

    // Collect the enabled routes of the current song and its running racks
    public List<MidiRoute> CollectEnabledItems()
    {
        // Always returns a new list, empty when there is no song or the MIDI routes feature is
        // missing.
        List<MidiRoute> routes;
        // Goes through the static instance rather than this object, so SetInstance must have been
        // called.
        if (GetInstance().GetCurrentSong() == null || !AppInfo.HasEdition(FeatureFlag.MidiRoutes))
        {
            routes = new List<MidiRoute>();
        }
        else
        {
            // The song's own routes come first, followed by the routes of each rack host that is
            // running; racks that are not running are left out.
            routes = GetEnabledRoutes(GetInstance().GetCurrentSong())
                .Concat(GetInstance().GetCurrentSong().GetObjects().OfType<RackHost2>()
                    .Where(x => x.GetRunMode() == RunMode.Running)
                    .SelectMany(x => GetEnabledRoutes(x.GetLoadedRack())))
                .ToList();
        }
        return routes;
    }

    public void ScheduleEnabledItemsUpdate()
    {
        // A second call before the queued action runs is ignored, so a burst of calls produces one
        // update.
        if (m_enabledItemsUpdateScheduled)
            return;

        // Set before queuing, so calls made while QueueAction runs are already coalesced.
        m_enabledItemsUpdateScheduled = true;
        QueueAction(() =>
        {
            // Cleared before collecting, so a change made by a handler can schedule a fresh
            // update.
            m_enabledItemsUpdateScheduled = false;
            if (m_enabledItemsChanged == null)
                return;
            // The routes are collected when the queued action runs, not when it was scheduled, so
            // they reflect the latest state.
            m_enabledItemsChanged(CollectEnabledItems());
        });
    }

    /// <summary>
    /// Handlers receive the old and new rack as given to OnGlobalRackSwapped; nothing in this class
    /// calls that.
    /// </summary>
    public void AddGlobalRackSwappedHandler(Action<Rack, Rack> cb)
    {
        // Thread safe add
        Action<Rack, Rack> c1;
        Action<Rack, Rack> c2;
        do
        {
            c1 = m_globalRackSwapped;
            c2 = (Action<Rack, Rack>)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_globalRackSwapped, c2, c1) != c1);
    }

    public void RemoveGlobalRackSwappedHandler(Action<Rack, Rack> cb)
    {
        // Thread safe remove
        Action<Rack, Rack> c1;
        Action<Rack, Rack> c2;
        do
        {
            c1 = m_globalRackSwapped;
            c2 = (Action<Rack, Rack>)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_globalRackSwapped, c2, c1) != c1);
    }

    /// <summary>
    /// Raises the swapped handlers only; m_globalRack is not updated here.
    /// </summary>
    public void OnGlobalRackSwapped(Rack oldRack, Rack newRack)
    {
        if (m_globalRackSwapped != null)
            m_globalRackSwapped(oldRack, newRack);
    }

    /// <summary>
    /// Handlers receive the messages sent through LogMessage, which SaveSettings uses to report the
    /// settings path.
    /// </summary>
    public void AddLogMessageHandler(Action<string> cb)
    {
        // Thread safe add
        Action<string> c1;
        Action<string> c2;
        do
        {
            c1 = m_logMessage;
            c2 = (Action<string>)Delegate.Combine(c1, cb);
        } while (Interlocked.CompareExchange(ref m_logMessage, c2, c1) != c1);
    }

    public void RemoveLogMessageHandler(Action<string> cb)
    {
        // Thread safe remove
        Action<string> c1;
        Action<string> c2;
        do
        {
            c1 = m_logMessage;
            c2 = (Action<string>)Delegate.Remove(c1, cb);
        } while (Interlocked.CompareExchange(ref m_logMessage, c2, c1) != c1);
    }

    /// <summary>
    /// Does nothing when no handler is registered.
    /// </summary>
    public void LogMessage(string message)
    {
        if (m_logMessage != null)
            m_logMessage(message);
    }

    /// <summary>
    /// Adds to the weak list; no duplicate check is made here.
    /// </summary>
    public void AddObserver(IEngineStateListener observer)
    {
        m_observers.Add(observer);
    }

    /// <summary>
    /// Removes entries that match the observer.
    /// </summary>
    public void RemoveObserver(IEngineStateListener observer)
    {
        m_observers.RemoveMatching(observer);
    }

    /// <summary>
    /// Calls every observer still alive in the weak list.
    /// </summary>
    public void NotifyObservers()
    {
        foreach (IEngineStateListener observer in m_observers.GetItems())
        {
            observer.OnEngineStateChanged();
        }
    }

    // The driver asked for a restart, do it once no longer suspended
    private void OnRestartRequested()
    {
        // Marks a restart as pending and lets SetSuspended decide when it runs.
        DebugLog.Info(StringTable2.Get(-1952062918));
        // A second request while one is pending is ignored, so several requests give one restart.
        if (!m_restartPending)
        {
            // The suspend/resume pair makes the request act at once when nothing is suspended.
            // Example: with the count at 0 it goes to 1, the flag is set, and the resume brings it
            // back to 0, which runs the restart. With the count at 2 it ends at 2 and the restart
            // waits for the outer resumes.
            SetSuspended(true);
            m_restartPending = true;
            SetSuspended(false);
        }
    }

    /// <summary>
    /// Restarts at once, even while suspended and even if the engine was stopped.
    /// </summary>
    private void OnRestartNeeded()
    {
        DebugLog.Info(StringTable2.Get(-1952062768));
        // Unlike SetSuspended and RestartAudio, this starts the engine even if it was not running.
        Deactivate();
        StartAudio();
    }

    /// <summary>
    /// Fills the profiler record with the song path, the state name when the states feature is
    /// present, and two counts.
    /// </summary>
    private void OnProfilerSample(SamplingProfiler.SampleRecord record)
    {
        // Null-conditional reads leave the fields null when there is no song or no current state.
        record.label = m_currentSong?.GetFilePath();
        if (AppInfo.HasEdition(FeatureFlag.States))
        {
            record.detail = m_currentSong?.GetCurrentState()?.GetName();
        }
        // The scheduler's node count and the registry's count are stored in these two fields.
        record.gcAfter = m_scheduler.NodeCount();
        record.gcBefore = m_registry.GetCount();
    }

    /// <summary>
    /// Read only from the bootstrap file beside the executable; its single field moves the settings
    /// root.
    /// </summary>
    public sealed class StartupSettings
    {
        /// <summary>
        /// Environment variables in the value are expanded in Start; null or empty keeps the
        /// default root under the app-data folder.
        /// </summary>
        [Configurable("settingsFolder")]
        public string SettingsFolder;
    }
}
