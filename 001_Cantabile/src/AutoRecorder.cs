/*
 * Records audio and MIDI from chosen engine ports automatically whenever the transport controller
 * reports activity, and keeps a saved list of the finished takes. Activate sets port states, fills
 * the wave recorder and voice host channel lists, and attaches the plugin chain to the engine's
 * audio core. The transport's active handler picks a free file name and creates a pending
 * SampleEntry. Its inactive handler either drops a take that is too short or loads the file and
 * inserts the entry at the head of the list. The list is written to a cache file in the location
 * folder only when marked dirty, and is reloaded whenever Location is assigned.
 */
using Cantabile.Core;
using Cantabile.Recordings;
using GuiKit;
using PetaJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Through the JSON hooks, the cache is saved whenever settings are written and expired recordings
/// are pruned after settings are loaded; the profiler interface supplies a name and depth.
/// </summary>
public sealed class AutoRecorder : IJsonWriting, IJsonLoaded, SamplingProfiler.INamedTarget
{
    string SamplingProfiler.INamedTarget.GetName()
    {
        // Localized form of the same string-table entry the constructor uses as the chain label.
        return Localizer.Localize(StringTable2.Get(-1952060399));
    }

    int SamplingProfiler.INamedTarget.GetDepth()
    {
        return 100;
    }

    /// <summary>
    /// Set at the end of Activate and cleared by Deactivate; a repeated call to either is logged
    /// and ignored, and UpdateRecordPorts does nothing while this is false.
    /// </summary>
    bool _initialized = false;
    /// <summary>
    /// While true, OnItemInserted and OnItemRemoved skip ItemInserted/ItemRemoved, so a bulk clear
    /// or reload raises one RecordingsReloaded instead of one event per entry.
    /// </summary>
    bool _suppressNotifications = false;
    /// <summary>
    /// Set by every list edit; SaveCache writes only while this is true and clears it after a
    /// successful write.
    /// </summary>
    bool _dirty = false;

    PluginChain _chain;
    TransportController _transport;
    WaveRecorder _waveRecorder;
    VoiceSlotHost _voiceHost;

    string _location;
    string _filename;
    bool _pinNewRecordings;
    /// <summary>
    /// Ages are in days; RemoveExpiredRecordings skips a group whose limit is zero or below.
    /// </summary>
    int _maximumUnpinnedAge;
    int _maximumPinnedAge;
    /// <summary>
    /// Compared against the transport position when a take stops; shorter takes are discarded.
    /// </summary>
    float _minimumRecordingLength;
    AutoRecordPortFlags _autoRecordPorts;
    int _counter;

    /// <summary>
    /// Holds only choices that differ from the default (inputs on, outputs off), so a missing key
    /// means the default applies.
    /// </summary>
    [Configurable("recordPorts", IsRequired = true)]
    private Dictionary<string, bool> _recordPorts = new Dictionary<string, bool>();

    event Action AutoRecordChanged;
    event Action<int, SampleEntry> ItemInserted;
    event Action<int, SampleEntry> ItemRemoved;
    event Action<int, int> ItemMoved;
    event Action<int, SampleEntry> ItemChanged;
    event Action CurrentRecordingChanged;
    event Action RecordingsReloaded;
    event Action RecordingsChanged;

    /// <summary>
    /// Newest first: finished takes are inserted at index 0.
    /// </summary>
    ObservableList2<SampleEntry> _recordings = new ObservableList2<SampleEntry>();

    /// <summary>
    /// Written by OnAutoRecordStarted; tells the stop handler whether the chosen name used the
    /// counter, so Counter advances only then.
    /// </summary>
    bool _counterUsed;
    /// <summary>
    /// Non-null from the start of a take until the inactive handler ends; IsRecording reads it.
    /// </summary>
    SampleEntry _currentRecording;

    public AutoRecorder()
    {
        var chain = new PluginChain(this);
        chain.SetLabel(StringTable2.Get(-1952060399));
        _chain = chain;

        _waveRecorder = new WaveRecorder();
        _voiceHost = new VoiceSlotHost();
        _transport = new TransportController();
        // Both the recorder and the voice host are registered as transport items, so the transport
        // handles them together.
        _transport.GetItems().AddItem(_waveRecorder);
        _transport.GetItems().AddItem(_voiceHost);
        _transport.AddActiveHandler(OnAutoRecordStarted);
        // Runs when the transport goes inactive and finishes or drops the pending take.
        _transport.AddInactiveHandler(() =>
        {
            if (_currentRecording != null)
            {
                // Length is the transport position at stop; with MinimumRecordingLength 5, a
                // position of 3 unloads the take and nothing is inserted.
                _currentRecording.Length = _transport.GetPosition();
                if (_currentRecording.Length < MinimumRecordingLength)
                {
                    // Too short, discard it
                    _transport.Unload();
                }
                else
                {
                    try
                    {
                        // The folder may have been removed since the take started, so it is
                        // recreated before loading.
                        if (!Directory.Exists(_location))
                            Directory.CreateDirectory(_location);

                        _transport.LoadFile(Path.Combine(_location, _currentRecording.Name));

                        // A discarded or failed take does not reach this line, so its counter
                        // number is used again for the next take.
                        if (_counterUsed)
                        {
                            Counter++;
                            SetDirty();
                        }

                        // Insert the recording and save
                        _recordings.Insert(0, _currentRecording);
                        SetDirty();
                        // Saved at once so the new entry is kept even if settings are never
                        // written.
                        SaveCache();
                    }
                    catch (Exception x)
                    {
                        // On any failure the file is unloaded, the entry is not added, and the
                        // exception message is reported.
                        _transport.Unload();
                        HostController.GetInstance().ErrorReported(string.Format(StringTable2.Get(-1952154288), x.Message));
                    }
                }
            }

            // Clear recording state
            _currentRecording = null;
            FireRecordingsChanged();
            UpdateRecordPorts();
        });

        // AudioFormat, AutoRecordTimeout and AudioNoiseThreshold store into the recorder and
        // transport, so those must already exist, as they do above.
        AudioFormat = SampleType.Int16LSB;
        Filename = StringTable2.Get(-1952153777);
        Counter = 1;
        AutoRecordPorts = AutoRecordPortFlags.MidiInput | AutoRecordPortFlags.AudioInput;
        AutoRecordTimeout = 5;
        MinimumRecordingLength = 5;
        AudioNoiseThreshold = 0.05f;
        PinNewRecordings = true;
        MaximumPinnedAge = 7;
        MaximumUnpinnedAge = 7;

        // List callbacks set each entry's library and forward insert, remove and move events.
        _recordings.AfterRemove = OnItemRemoved;
        _recordings.AfterInsert = OnItemInserted;
        _recordings.Moved = (from, to) =>
        {
            if (ItemMoved != null)
                ItemMoved(from, to);
        };

        // Assigned last because the setter uses _waveRecorder and reloads the cache; its leading
        // SaveCache writes nothing here since _dirty is still false.
        Location = Path.Combine(StoragePaths.GetUserDataPath(), StringTable2.Get(-1952079136));
    }

    /// <summary>
    /// Does nothing without the recording feature. For every enabled engine port it applies
    /// AutoRecordPorts: MIDI targets are bypassed when their flag is missing, while audio
    /// parameters are enabled when their flag is present. With the defaults MidiInput|AudioInput,
    /// MIDI outputs are bypassed and audio outputs disabled. Channels are filled before the chain
    /// is attached.
    /// </summary>
    internal void Activate()
    {
        if (!AppInfo.HasEdition(FeatureFlag.Recording))
            return;

        if (_initialized)
        {
            DebugLog.Error(StringTable2.Get(-1952153737));
            return;
        }

        DebugLog.Error(StringTable2.Get(-1952153836));

        var engine = HostController.GetInstance().GetAudioEngine();

        foreach (var port in engine.MidiInputPorts.Where(x => x.Enabled))
            port.GetTarget().SetIsBypassed((AutoRecordPorts & AutoRecordPortFlags.MidiInput) != AutoRecordPortFlags.MidiInput);
        foreach (var port in engine.MidiOutputPorts.Where(x => x.Enabled))
            port.GetTarget().SetIsBypassed((AutoRecordPorts & AutoRecordPortFlags.MidiOutput) != AutoRecordPortFlags.MidiOutput);
        foreach (var port in engine.AudioInputPorts.Where(x => x.Enabled))
            port.GetParameters().SetEnabled((AutoRecordPorts & AutoRecordPortFlags.AudioInput) == AutoRecordPortFlags.AudioInput);
        foreach (var port in engine.AudioOutputPorts.Where(x => x.Enabled))
            port.GetParameters().SetEnabled((AutoRecordPorts & AutoRecordPortFlags.AudioOutput) == AutoRecordPortFlags.AudioOutput);

        UpdateChannels();

        _waveRecorder.SetContainer(_chain);
        _voiceHost.SetContainer(_chain);
        _transport.SetContainer(_chain);
        _chain.Attach(engine.GetAudioCore());

        _initialized = true;

        DebugLog.Error(StringTable2.Get(-1952153796));
    }

    /// <summary>
    /// _initialized is cleared before StopAutoRecord, so if the inactive handler runs during the
    /// stop, its UpdateRecordPorts call returns at once. A stop that happens during recording is
    /// followed by one extra engine Release. The chain is then scheduled to detach, channels are
    /// cleared, expired recordings are pruned, and the components lose their container.
    /// </summary>
    internal void Deactivate()
    {
        if (!_initialized)
        {
            DebugLog.Error(StringTable2.Get(-1952153819));
            return;
        }

        DebugLog.Error(StringTable2.Get(-1952153650));

        var engine = _chain.GetAttached();

        _initialized = false;
        if (IsRecording())
        {
            StopAutoRecord();
            engine.Release();
        }

        _chain.ScheduleDetach();
        engine.Release();

        ClearChannels();

        RemoveExpiredRecordings();

        _waveRecorder.SetContainer(null);
        _voiceHost.SetContainer(null);
        _transport.SetContainer(null);

        DebugLog.Error(StringTable2.Get(-1952153610));
    }

    /// <summary>
    /// Pinned entries past their age leave only the list and keep their files, while unpinned ones
    /// go through DeleteRecording and lose their files too. With MaximumUnpinnedAge 7, an unpinned
    /// entry 8 days old is deleted. ToList takes a snapshot so the list can be changed while the
    /// loop runs.
    /// </summary>
    void RemoveExpiredRecordings()
    {
        if (MaximumPinnedAge > 0)
        {
            foreach (var r in _recordings.Where(x => x.Pinned && DateTime.Now.Subtract(x.TimeStamp) > TimeSpan.FromDays(MaximumPinnedAge)).ToList())
                _recordings.Remove(r);
        }

        if (MaximumUnpinnedAge > 0)
        {
            foreach (var r in _recordings.Where(x => !x.Pinned && DateTime.Now.Subtract(x.TimeStamp) > TimeSpan.FromDays(MaximumUnpinnedAge)).ToList())
                DeleteRecording(r);
        }
    }

    string GetCachePath()
    {
        // Fixed file name inside the current location folder.
        return Path.Combine(_location, StringTable2.Get(-1952153697));
    }

    /// <summary>
    /// Writes nothing without the feature, when nothing changed, or when no location is set; the
    /// folder is created on demand.
    /// </summary>
    void SaveCache()
    {
        if (!AppInfo.HasEdition(FeatureFlag.Recording))
            return;

        if (_dirty && !string.IsNullOrEmpty(_location))
        {
            if (!Directory.Exists(_location))
                Directory.CreateDirectory(_location);

            Serializer.Save(GetCachePath(), _recordings, SerializeOptions.None, null);
            _dirty = false;
        }
    }

    void SetDirty()
    {
        _dirty = true;
    }

    [Configurable("location")]
    public string Location
    {
        get
        {
            return _location;
        }
        // Pending changes are saved to the old location before switching. _location is stored even
        // without the feature. The list is then cleared and reloaded from the new cache with
        // notifications suppressed. A load error is reported instead of thrown, and finally raises
        // a single RecordingsReloaded in every case.
        set
        {
            SaveCache();
            _location = value;

            if (!AppInfo.HasEdition(FeatureFlag.Recording))
                return;

            _suppressNotifications = true;
            _waveRecorder.SetFilePath(_location);
            try
            {
                _recordings.Clear();
                if (File.Exists(GetCachePath()))
                {
                    try
                    {
                        Serializer.LoadInto(GetCachePath(), _recordings, SerializeOptions.None);
                    }
                    catch (Exception x)
                    {
                        HostController.GetInstance().ErrorReported(StringTable2.Get(-1952153671) + GetCachePath() + StringTable2.Get(-1952154381) + x.Message);
                    }
                }
            }
            finally
            {
                _suppressNotifications = false;
                FireRecordingsReloaded();
            }
        }
    }

    [Configurable("filename")]
    public string Filename
    {
        get { return _filename; }
        set { _filename = value; }
    }

    /// <summary>
    /// These settings have no field here; they read back whatever the wave recorder or transport
    /// currently holds.
    /// </summary>
    [Configurable("audioFormat")]
    public SampleType AudioFormat
    {
        get { return _waveRecorder.GetSampleType(); }
        set { _waveRecorder.SetSampleType(value); }
    }

    [Configurable("waveFormat")]
    public WaveWriterFormat WaveFormat
    {
        get { return _waveRecorder.GetFormat(); }
        set { _waveRecorder.SetFormat(value); }
    }

    /// <summary>
    /// Kept as the transport's interval.
    /// </summary>
    [Configurable("autoRecordTimeout")]
    public float AutoRecordTimeout
    {
        get { return _transport.GetInterval(); }
        set { _transport.SetInterval(value); }
    }

    /// <summary>
    /// Kept as the wave recorder's volume.
    /// </summary>
    [Configurable("audioNoiseThreshold")]
    public float AudioNoiseThreshold
    {
        get { return _waveRecorder.GetVolume(); }
        set { _waveRecorder.SetVolume(value); }
    }

    [Configurable("pinNewRecordings")]
    public bool PinNewRecordings
    {
        get { return _pinNewRecordings; }
        set { _pinNewRecordings = value; }
    }

    [Configurable("maximumUnpinnedAge")]
    public int MaximumUnpinnedAge
    {
        get { return _maximumUnpinnedAge; }
        set { _maximumUnpinnedAge = value; }
    }

    [Configurable("maximumPinnedAge")]
    public int MaximumPinnedAge
    {
        get { return _maximumPinnedAge; }
        set { _maximumPinnedAge = value; }
    }

    [Configurable("minimumRecordingLength")]
    public float MinimumRecordingLength
    {
        get { return _minimumRecordingLength; }
        set { _minimumRecordingLength = value; }
    }

    [Configurable("autoRecordPorts")]
    public AutoRecordPortFlags AutoRecordPorts
    {
        get { return _autoRecordPorts; }
        set { _autoRecordPorts = value; }
    }

    [Configurable("counter")]
    public int Counter
    {
        get { return _counter; }
        set { _counter = value; }
    }

    public void AddAutoRecordChangedHandler(Action handler)
    {
        AutoRecordChanged += handler;
    }

    public void RemoveAutoRecordChangedHandler(Action handler)
    {
        AutoRecordChanged -= handler;
    }

    [Configurable("enableAutoRecord")]
    public bool EnableAutoRecord
    {
        get
        {
            return _transport.IsEnabled();
        }
        // Set and notify only on a real change, so AutoRecordChanged fires once per transition.
        set
        {
            if (EnableAutoRecord != value)
            {
                _transport.SetEnabled(value);
                if (AutoRecordChanged != null)
                    AutoRecordChanged();
            }
        }
    }

    /// <summary>
    /// Loops until a free name is found. A name that does not use the counter is taken on the first
    /// pass, even if files exist. Otherwise, if any of three string-table extensions already exists
    /// for the path, Counter is raised and the name is rebuilt. For example, files for take 3 make
    /// the next pass try 4. A failure to create the folder is only logged.
    /// </summary>
    void OnAutoRecordStarted()
    {
        string name;
        while (true)
        {
            name = BuildRecordingName(out _counterUsed);
            string path = Path.Combine(_location, name);
            // The folder comes from the full path, so it can lie below _location when the resolved
            // name holds subfolders.
            string folder = Path.GetDirectoryName(path);
            try
            {
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
            }
            catch (Exception x)
            {
                DebugLog.Info(StringTable2.Get(-1952154390), new object[] { folder, x.Message });
            }

            // Found a free name?
            if (!_counterUsed
                || !File.Exists(path + StringTable2.Get(-1952154447))
                && !File.Exists(path + StringTable2.Get(-1952154454))
                && !File.Exists(path + StringTable2.Get(-1952154273)))
            {
                break;
            }

            // Exists, auto bump the counter
            Counter++;
        }

        // Setup initial recording info
        _currentRecording = new SampleEntry()
        {
            Name = name,
            TimeStamp = DateTime.UtcNow,
            Pinned = PinNewRecordings,
        };
        FireRecordingsChanged();
    }

    void FireRecordingsChanged()
    {
        if (RecordingsChanged != null)
            RecordingsChanged();
    }

    /// <summary>
    /// For the duration of one Resolve call, variables of one to nine '#' characters are
    /// registered. Each formats Counter with a string-table prefix followed by its digit count, so
    /// a longer run yields a wider number. Any evaluation sets used, so counterUsed shows whether
    /// the template referenced a counter. All nine variables are removed after resolving.
    /// </summary>
    string BuildRecordingName(out bool counterUsed)
    {
        bool used = false;
        var variables = HostController.GetInstance().GetAudioEngine().GetVariables();
        for (int digits = 1; digits < 10; digits++)
        {
            // Copied per iteration because a for loop's variable is shared by all closures;
            // without the copy, every variable would see the final value.
            int digitCount = digits;
            variables.SetVariable(new string('#', digitCount), () =>
            {
                used = true;
                return Counter.ToString(string.Concat(StringTable2.Get(-1952153769), digitCount.ToString()));
            });
        }

        string name = HostController.GetInstance().GetAudioEngine().GetBindingTemplate().Resolve(Filename, null);

        for (int digits = 1; digits < 10; digits++)
        {
            variables.RemoveVariable(new string('#', digits));
        }

        counterUsed = used;
        return name;
    }

    public bool HasActivePorts()
    {
        // True when at least one audio output or MIDI voice is in the channel lists.
        return _waveRecorder.GetOutputs().Count != 0 || _voiceHost.GetVoices().Count != 0;
    }

    /// <summary>
    /// No-op without the feature or with empty channel lists.
    /// </summary>
    public void TryStartAutoRecord()
    {
        if (!AppInfo.HasEdition(FeatureFlag.Recording))
            return;

        if (!HasActivePorts())
            return;

        _transport.Start();
    }

    public void StopAutoRecord()
    {
        _transport.Stop();
    }

    public bool IsRecording()
    {
        return _currentRecording != null;
    }

    string GetPortKey(MonitorItemBase port)
    {
        // The key combines direction, running state and name, so the same port name gets separate
        // entries per direction and running state.
        return string.Format(StringTable2.Get(-1952075946),
            port.IsInput() ? StringTable2.Get(-1952061468) : StringTable2.Get(-1952061454),
            port.IsRunning() ? StringTable2.Get(-1952128713) : StringTable2.Get(-1952154257),
            port.Name);
    }

    public bool IsPortEnabled(MonitorItemBase port)
    {
        string key = GetPortKey(port);
        bool enabled;
        if (!_recordPorts.TryGetValue(key, out enabled))
            enabled = port.IsInput();
        return enabled;
    }

    public void SetPortEnabled(MonitorItemBase port, bool enabled)
    {
        string key = GetPortKey(port);
        // Matching the default removes the key; for example, disabling an input stores false, and
        // re-enabling it removes the entry.
        if (port.IsInput() == enabled)
            _recordPorts.Remove(key);
        else
            _recordPorts[key] = enabled;

        UpdateRecordPorts();
    }

    /// <summary>
    /// Skipped before Activate, during a take, or while the engine is inactive. The detach is
    /// scheduled, then Release is called until IsAttached is false, at most 100 times. The channels
    /// are rebuilt and the chain is reattached to the same engine even if it never reported
    /// detached.
    /// </summary>
    void UpdateRecordPorts()
    {
        if (!_initialized)
            return;

        if (IsRecording())
            return;

        if (!HostController.GetInstance().GetAudioEngine().IsActive())
            return;

        var engine = _chain.GetAttached();
        _chain.ScheduleDetach();
        for (int i = 0; i < 100 && _chain.IsAttached(); i++)
        {
            engine.Release();
        }

        UpdateChannels();
        _chain.Attach(engine);
    }

    void UpdateChannels()
    {
        // Only enabled engine ports that pass IsPortEnabled are kept, in enumeration order;
        // SyncList edits the existing lists in place.
        var audioPorts = HostController.GetInstance().GetAudioEngine().EnumerateAudioPorts()
            .Where(x => x.Enabled && IsPortEnabled(x))
            .Select(x => x.GetParameters())
            .ToList();
        SyncList(_waveRecorder.GetOutputs(), audioPorts);

        var midiPorts = HostController.GetInstance().GetAudioEngine().EnumerateMidiPorts()
            .Where(x => x.Enabled && IsPortEnabled(x))
            .Select(x => x.GetTarget())
            .ToList();
        SyncList(_voiceHost.GetVoices(), midiPorts);
    }

    void ClearChannels()
    {
        _waveRecorder.GetOutputs().Clear();
        _voiceHost.GetVoices().Clear();
    }

    /// <summary>
    /// Makes target match source in order by editing it in place, comparing by reference. Trace:
    /// target [A,B,C], source [A,C]: at i=1, B differs and is not in source, so it is removed and i
    /// steps back; C then matches. Target [A,C], source [A,B,C]: at i=1, C differs but is in
    /// source, so B is inserted before it. Any extra tail is trimmed at the end.
    /// </summary>
    static void SyncList<T>(IList<T> target, IList<T> source) where T : class
    {
        for (int i = 0; i < source.Count; i++)
        {
            if (i >= target.Count)
            {
                target.Add(source[i]);
            }
            else if (target[i] != source[i])
            {
                if (source.Contains(target[i]))
                {
                    target.Insert(i, source[i]);
                }
                else
                {
                    target.RemoveAt(i);
                    i--;
                }
            }
        }

        // Trim anything left over
        while (target.Count > source.Count)
        {
            target.RemoveAt(source.Count);
        }
    }

    /// <summary>
    /// Subscribes to ItemInserted, raised after any insert into the list unless notifications are
    /// suppressed.
    /// </summary>
    public void AddRecordingPinnedHandler(Action<int, SampleEntry> handler)
    {
        ItemInserted += handler;
    }

    public void RemoveRecordingPinnedHandler(Action<int, SampleEntry> handler)
    {
        ItemInserted -= handler;
    }

    /// <summary>
    /// Subscribes to ItemRemoved, raised after any removal unless notifications are suppressed.
    /// </summary>
    public void AddRecordingUnpinnedHandler(Action<int, SampleEntry> handler)
    {
        ItemRemoved += handler;
    }

    public void RemoveRecordingUnpinnedHandler(Action<int, SampleEntry> handler)
    {
        ItemRemoved -= handler;
    }

    public void AddItemMovedHandler(Action<int, int> handler)
    {
        ItemMoved += handler;
    }

    public void RemoveItemMovedHandler(Action<int, int> handler)
    {
        ItemMoved -= handler;
    }

    public void AddItemChangedHandler(Action<int, SampleEntry> handler)
    {
        ItemChanged += handler;
    }

    public void RemoveItemChangedHandler(Action<int, SampleEntry> handler)
    {
        ItemChanged -= handler;
    }

    public void AddCurrentRecordingChangedHandler(Action handler)
    {
        CurrentRecordingChanged += handler;
    }

    public void RemoveCurrentRecordingChangedHandler(Action handler)
    {
        CurrentRecordingChanged -= handler;
    }

    public void AddRecordingsReloadedHandler(Action handler)
    {
        RecordingsReloaded += handler;
    }

    public void RemoveRecordingsReloadedHandler(Action handler)
    {
        RecordingsReloaded -= handler;
    }

    public void AddRecordingsChangedHandler(Action handler)
    {
        RecordingsChanged += handler;
    }

    public void RemoveRecordingsChangedHandler(Action handler)
    {
        RecordingsChanged -= handler;
    }

    void FireRecordingsReloaded()
    {
        if (RecordingsReloaded != null)
            RecordingsReloaded();
    }

    void FireItemChanged(int index, SampleEntry item)
    {
        if (ItemChanged != null)
            ItemChanged(index, item);
    }

    public ObservableList2<SampleEntry> GetRecordings()
    {
        return _recordings;
    }

    public SampleEntry FindRecording(string name)
    {
        // Case-insensitive name match; returns the first hit or null.
        return _recordings.FirstOrDefault(x => string.Compare(x.Name, name, true) == 0);
    }

    /// <summary>
    /// Each file delete sits in its own try, so one failure stops neither the other delete nor the
    /// list removal; delete errors are dropped silently.
    /// </summary>
    public void DeleteRecording(SampleEntry r)
    {
        try
        {
            if (r.FindAnyAudioFile() != null)
                File.Delete(r.FindAnyAudioFile());
        }
        catch
        {
        }

        try
        {
            if (r.FindAudioFile() != null)
                File.Delete(r.FindAudioFile());
        }
        catch
        {
        }

        _recordings.Remove(r);
        SetDirty();
    }

    /// <summary>
    /// Removes entries only, not files, and raises one RecordingsReloaded instead of a removal
    /// event per entry.
    /// </summary>
    public void ClearRecordings()
    {
        _suppressNotifications = true;
        _recordings.Clear();
        _suppressNotifications = false;
        FireRecordingsReloaded();
        SetDirty();
    }

    /// <summary>
    /// The list's Moved callback forwards this as ItemMoved.
    /// </summary>
    public void MoveRecording(int from, int to)
    {
        _recordings.Move(from, to);
        SetDirty();
    }

    /// <summary>
    /// The name check is case-sensitive. The FindAudioFile file gets a fixed string-table
    /// extension, while the FindAnyAudioFile file keeps its own. Both move into _location. An
    /// exception from File.Move propagates before r.Name changes.
    /// </summary>
    public void RenameRecording(SampleEntry r, string name)
    {
        // Check if the name has changed
        if (r.Name == name)
            return;

        if (r.FindAudioFile() != null)
        {
            string newPath = Path.Combine(_location, name) + StringTable2.Get(-1952154273);
            if (File.Exists(r.FindAudioFile()))
                File.Move(r.FindAudioFile(), newPath);
        }

        if (r.FindAnyAudioFile() != null)
        {
            string extension = Path.GetExtension(r.FindAnyAudioFile());
            string newPath = Path.Combine(_location, name) + extension;
            if (File.Exists(r.FindAnyAudioFile()))
                File.Move(r.FindAnyAudioFile(), newPath);
        }

        r.Name = name;
        FireItemChanged(_recordings.IndexOf(r), r);
        SetDirty();
    }

    public void SetRecordingPinned(SampleEntry r, bool pinned)
    {
        // Check if pinned mode changed
        if (r.Pinned == pinned)
            return;

        r.Pinned = pinned;
        FireItemChanged(_recordings.IndexOf(r), r);
        SetDirty();
    }

    public SampleEntry GetCurrentRecording()
    {
        return _currentRecording;
    }

    /// <summary>
    /// Sets the field that IsRecording reads and raises CurrentRecordingChanged, not
    /// RecordingsChanged.
    /// </summary>
    public void SetCurrentRecording(SampleEntry r)
    {
        _currentRecording = r;
        if (CurrentRecordingChanged != null)
            CurrentRecordingChanged();
    }

    public void OnJsonWriting(IJsonWriter writer)
    {
        // Writing settings also flushes any unsaved list changes.
        SaveCache();
    }

    public void OnJsonLoaded(IJsonReader reader)
    {
        // Pruning runs against the freshly loaded age limits.
        RemoveExpiredRecordings();
    }

    private void OnItemRemoved(int index, SampleEntry item)
    {
        if (ItemRemoved != null && !_suppressNotifications)
            ItemRemoved(index, item);
        // Runs even while notifications are suppressed, so entries removed by a bulk clear are
        // still detached from this library.
        item.SetLibrary(null);
    }

    private void OnItemInserted(int index, SampleEntry item)
    {
        if (ItemInserted != null && !_suppressNotifications)
            ItemInserted(index, item);
        // Runs even while notifications are suppressed, so entries loaded from the cache are still
        // attached to this library.
        item.SetLibrary(this);
    }
}
