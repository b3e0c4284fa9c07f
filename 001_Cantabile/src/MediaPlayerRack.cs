/*
 * Plays a list of audio or MIDI media files as a routable rack object: it keeps a selection index
 * into the file list, builds a playback binding for the selected file, and exposes MIDI and audio
 * ports, gain, speed, pan, fade, solo and sync settings. A new selection goes through SelectFile
 * to UpdateBinding, which puts a new binding in pendingBinding and moves the current one to
 * retiringBinding. The lifecycle overrides then attach the pending binding, retire the old one,
 * and in OnRecording promote the pending binding to activeBinding and raise the source-changed
 * event. Port edits are cloned and registered per file by the Build methods and installed by the
 * Commit methods, which keep the previous lists until OnRecording clears them. Settings are saved
 * and restored through PlayerState snapshots, with one flag bit per group of settings.
 */
using Cantabile;
using Cantabile.Core;
using Cantabile.Racks;
using PetaJson;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

public sealed class MediaPlayerRack : RoutableObject, IDescribable, IChildrenSource, IStatefulObject, IStateful<MediaPlayerRack.PlayerState>, IPerformanceControl, IBindingSource, IJsonLoaded, IViewModel, IPluginHostRoutable, IPluginControlSurface, SamplingProfiler.INamedTarget
{
    /// <summary>
    /// Message from the last failed binding creation, or null when the last attempt worked; while
    /// it is set, SelectFile rebuilds the binding even if the same index is selected again.
    /// </summary>
    string loadError;
    /// <summary>
    /// Raised from OnRecording through RaiseSourceChanged with the indicators of the retiring and
    /// the new binding, either of which may be null.
    /// </summary>
    Action<DeviceControl, DeviceControl> sourceChanged;
    /// <summary>
    /// Raised from OnStarting, before the bindings are swapped, with the same pair of indicators as
    /// sourceChanged.
    /// </summary>
    Action<DeviceControl, DeviceControl> activeSourceChanged;
    /// <summary>
    /// Last transport state that SynchronizeState reported, so observers are notified only when the
    /// state really changes.
    /// </summary>
    TransportState oldTransportState;
    Action transportStateChanged;
    /// <summary>
    /// Port list replaced by CommitMidiPorts; while it is non-null, OnUpdated and OnSaving act on
    /// it instead of the live list, and OnRecording resets it to null.
    /// </summary>
    List<MidiEndpoint> oldMidiPorts;
    /// <summary>
    /// Audio counterpart of oldMidiPorts, set by CommitAudioPorts and cleared in OnRecording.
    /// </summary>
    List<ChannelGroup2> oldAudioPorts;
    [Configurable("panPosition")]
    float panPosition;
    Dictionary<string, object> uiSettings;
    [Configurable("userNotes")]
    string userNotes;
    PluginChain pluginChain;
    /// <summary>
    /// Binding built for a new selection but not yet live; OnUnprepare attaches it to the plugin
    /// chain and OnRecording makes it active.
    /// </summary>
    PlaybackBinding pendingBinding;
    /// <summary>
    /// The binding being replaced; it is detached, rewound and resubscribed during the lifecycle
    /// hooks and set back to null in OnRecording.
    /// </summary>
    PlaybackBinding retiringBinding;
    /// <summary>
    /// The binding whose output and transport are live; gain, speed and transport queries go to it.
    /// </summary>
    PlaybackBinding activeBinding;
    [Configurable("stateManager", IsRequired = true)]
    ObjectStateStore<PlayerState> stateManager;
    BindingSourceAdapter bindingSource;
    [Configurable("resendControllers")]
    bool resendControllers;
    SyncMode savedSyncMode;
    [Configurable("syncMode")]
    SyncMode syncMode;
    [Configurable("solo")]
    bool solo;
    [Configurable("selectedFileIndex")]
    int selectedFileIndex = -1;
    [Configurable("files", IsRequired = true)]
    List<SongSettings> files = new List<SongSettings>();
    [Configurable("midiPorts")]
    List<MidiEndpoint> midiPorts = new List<MidiEndpoint>();
    [Configurable("audioPorts")]
    List<ChannelGroup2> audioPorts = new List<ChannelGroup2>();
    [Configurable("gain")]
    float gain = 1f;
    [Configurable("speed")]
    float speed = 1f;
    [Configurable("fadePosition")]
    float fadePosition = 1f;
    [Configurable("musicalTimeFormat")]
    bool musicalTimeFormat = true;
    [Configurable("soloControl")]
    bool soloControl = HostController.GetInstance().DefaultSoloControlOn;

    public MediaPlayerRack()
    {
        UISettings = new Dictionary<string, object>();
        // The state store is created before anything else uses stateManager, because property
        // setters call its GetExternalBehaviourFlag.
        stateManager = new ObjectStateStore<PlayerState>(this, 0x4b, 0x3ff);
        // The player owns one plugin chain for its whole lifetime; Enable attaches it to the audio
        // core and Disable schedules its detach.
        var chain = new PluginChain(this);
        chain.SetLabel(StringTable2.Lookup(-1952066650));
        pluginChain = chain;
    }

    /// <summary>
    /// Holds the same six looked-up entries as AudioFileExtensions followed by MidiFileExtensions.
    /// </summary>
    public static string[] AllMediaExtensions = new string[] {
        StringTable2.Lookup(-1952162799),
        StringTable2.Lookup(-1952162805),
        StringTable2.Lookup(-1952162755),
        StringTable2.Lookup(-1952162761),
        StringTable2.Lookup(-1952162776),
        StringTable2.Lookup(-1952128713),
    };

    /// <summary>
    /// GetFileKind matches extensions against this list, ignoring case, to classify a file as
    /// audio.
    /// </summary>
    public static string[] AudioFileExtensions = new string[] {
        StringTable2.Lookup(-1952162799),
        StringTable2.Lookup(-1952162805),
        StringTable2.Lookup(-1952162755),
        StringTable2.Lookup(-1952162761),
    };

    /// <summary>
    /// GetFileKind checks this list only after the audio list has failed to match.
    /// </summary>
    public static string[] MidiFileExtensions = new string[] {
        StringTable2.Lookup(-1952162776),
        StringTable2.Lookup(-1952128713),
    };

    #region Profiler

    string SamplingProfiler.INamedTarget.GetName()
    {
        // Inside a rack document, the player's formatted name is prefixed with the document title
        // and a separator; otherwise only the formatted name is returned.
        if (GetHost() != null && GetHost().IsAdaRack())
            return ((RackDocument)GetHost()).GetTitle() + StringTable2.Lookup(-1952086947) + string.Format(Localizer.Localize(StringTable2.Lookup(-1952162782)), ReadName());

        return string.Format(Localizer.Localize(StringTable2.Lookup(-1952162782)), ReadName());
    }

    int SamplingProfiler.INamedTarget.GetDepth()
    {
        return 0;
    }

    #endregion

    #region Routable object

    protected override void OnColorChanged()
    {
        // Passes the state manager's external flag for bit 32, the same bit that LoadState and
        // MergeStates use for the slot color.
        OnModified(stateManager.GetExternalBehaviourFlag(32), ModifySource.SlotColor);
    }

    public override void OnInitialized()
    {
        base.OnInitialized();
    }

    public override RoutableObjectKind GetKind()
    {
        return RoutableObjectKind.MediaPlayer;
    }

    public override bool HasMidiPorts
    {
        get { return true; }
    }

    public override bool HasAudioPorts
    {
        get { return true; }
    }

    /// <summary>
    /// Links each deserialized MIDI port, audio port and file back to this player; a list that was
    /// not loaded stays null and is skipped.
    /// </summary>
    void IJsonLoaded.OnJsonLoaded(IJsonReader reader)
    {
        if (midiPorts != null)
            midiPorts.ForEach(x => x.SetAudioGraph(this));
        if (audioPorts != null)
            audioPorts.ForEach(x => x.SetSettings(this));
        if (files != null)
            files.ForEach(x => x.SetMediaSource(this));
    }

    IEnumerable<object> IChildrenSource.GetChildren()
    {
        // Only the MIDI ports are reported as children; audio ports and files are not.
        return midiPorts;
    }

    public override void OnConfigured()
    {
        base.OnConfigured();
    }

    public override void OnAfterLoad()
    {
        base.OnAfterLoad();
    }

    #endregion

    #region Title

    /// <summary>
    /// With file index 2 named "Intro" selected, the text is "3: Intro"; if play range "Verse" is
    /// current it becomes "3: Intro   Verse". A load error wraps that text in a format string, and
    /// a missing media-player edition replaces the whole text, because that check comes last.
    /// </summary>
    public string GetNowPlayingText()
    {
        string text;
        if (SelectedFileName == null)
            text = StringTable2.Lookup(-1952062836);
        else
            text = string.Format("{0}: {1}", GetSelectedIndex() + 1, SelectedFileName);

        if (CurrentFile() != null && CurrentFile().GetCurrentPlayRange() != null)
        {
            text += "   " + CurrentFile().GetCurrentPlayRange().GetName() + "";
        }

        if (GetLoadError() != null)
        {
            text = string.Format(StringTable2.Lookup(-1952131725), text);
        }
        if (!AppInfo.HasEdition(FeatureFlag.MediaPlayers))
        {
            text = StringTable2.Lookup(-1952131811);
        }

        return text;
    }

    #endregion

    #region Selection

    public int GetSelectedIndex()
    {
        // With three files, a stored index of 5 or -1 both give -1, so callers never see an index
        // outside the list.
        if (selectedFileIndex < 0 || selectedFileIndex >= GetFiles().Count)
            return -1;

        return selectedFileIndex;
    }

    public void SelectFile(int index)
    {
        // Any out-of-range index, including one from a failed name lookup, becomes -1, which
        // clears the selection.
        if (index < 0 || index >= GetFiles().Count)
            index = -1;

        // The binding is rebuilt when the index changes or when the last load failed, so selecting
        // the same file again retries a failed load.
        if (index != selectedFileIndex || loadError != null)
        {
            selectedFileIndex = index;
            UpdateBinding();
            OnModified(true, ModifySource.MediaPlayerSelectedFile);
        }
    }

    [Configurable("selectedFile")]
    public string SelectedFileName
    {
        get { return selectedFileIndex >= 0 && selectedFileIndex < GetFiles().Count ? GetFiles()[selectedFileIndex].GetTrackName() : null; }
        // The name is resolved by IndexOfFile and then passed through SelectFile, which turns any
        // out-of-range result into -1.
        set { SelectFile(IndexOfFile(value)); }
    }

    public int CountEntries()
    {
        if (CurrentFile() == null)
            return 0;

        // Entries are the current file's play ranges; with no file selected the count is 0.
        return CurrentFile().GetPlayRanges().Count;
    }

    public int IndexOfEntry()
    {
        if (CurrentFile() == null)
            return -1;

        return CurrentFile().GetPlayRanges().IndexOf(CurrentFile().GetCurrentPlayRange());
    }

    public string GetEntryName()
    {
        if (CurrentFile() != null && CurrentFile().GetCurrentPlayRange() != null)
            return CurrentFile().GetCurrentPlayRange().GetName();

        return null;
    }

    /// <summary>
    /// A name that matches no play range, or a null name, leaves the current play range unchanged.
    /// </summary>
    public void SelectEntryByName(string name)
    {
        if (CurrentFile() != null)
        {
            var range = CurrentFile().GetPlayRanges().FirstOrDefault(x => x.GetName() == name);
            if (range != null)
                CurrentFile().SetCurrentPlayRange(range);
        }
    }

    /// <summary>
    /// Selection wraps once at either end instead of taking a modulus: with three files, index 0
    /// and delta -1 gives 2, index 2 and delta +1 gives 0, and from no selection delta +1 gives 0.
    /// With an empty list the result is -1.
    /// </summary>
    public void MoveFileSelection(int delta)
    {
        int index = GetSelectedIndex() + delta;
        if (index < 0)
            index = GetFiles().Count - 1;
        else if (index >= GetFiles().Count)
            index = 0;

        SelectFile(index);
    }

    /// <summary>
    /// Positions run from 0, meaning no play range, to Count, the last range; with three ranges and
    /// the second one current, the position is 2, and delta +2 gives 4, which wraps to 0 and clears
    /// the range, while delta -1 from position 0 wraps to the last range.
    /// </summary>
    public void MoveEntrySelection(int delta)
    {
        var file = CurrentFile();
        if (file == null)
            return;

        int index = 0;
        if (file.GetCurrentPlayRange() != null)
            index = file.GetPlayRanges().IndexOf(file.GetCurrentPlayRange()) + 1;

        index += delta;
        if (index < 0)
            index = file.GetPlayRanges().Count;
        else if (index > file.GetPlayRanges().Count)
            index = 0;

        if (index == 0)
        {
            file.SetCurrentPlayRange(null);
            return;
        }

        file.SetCurrentPlayRange(file.GetPlayRanges()[index - 1]);
    }

    public SongSettings CurrentFile()
    {
        if (selectedFileIndex < 0)
            return null;

        return files[selectedFileIndex];
    }

    int IndexOfFile(string fileName)
    {
        // Matches on track name, so only the first of any files with duplicate names can be found.
        return EnumerableExtensions.FindFirstIndex(files, x => x.GetTrackName() == fileName);
    }

    public string GetLoadError()
    {
        return loadError;
    }

    /// <summary>
    /// Calls OnChanged so that status displays, such as GetNowPlayingText, pick up the new error
    /// state.
    /// </summary>
    public void SetLoadError(string error)
    {
        loadError = error;
        OnChanged();
    }

    #endregion

    #region Source

    PlaybackBinding CreateBinding()
    {
        try
        {
            // Any exception thrown while creating the binding is turned into a load error and a
            // null result, so a bad file leaves the player without a pending binding instead of
            // failing the caller.
            var binding = PlaybackBinding.Create(this, CurrentFile());
            SetLoadError(null);
            return binding;
        }
        catch (Exception x)
        {
            SetLoadError(x.Message);
            return null;
        }
    }

    void UpdateBinding()
    {
        // The error is cleared before the enabled check, so a disabled player also drops a stale
        // error; Enable then creates the pending binding.
        loadError = null;
        OnChanged();

        if (!IsEnabled())
            return;

        pendingBinding = CreateBinding();
        // The active binding is only marked for retirement here; it keeps playing until the
        // lifecycle hooks swap it out.
        retiringBinding = activeBinding;
        // The host records an undoable change and is told its content changed only when there is
        // something to attach or retire.
        if (pendingBinding != null || retiringBinding != null)
        {
            GetHost().RecordChange(StringTable2.Lookup(-1952162619));
            GetHost().NotifyContentChanged();
        }
    }

    public void AddSourceChanged(Action<DeviceControl, DeviceControl> action) { sourceChanged += action; }
    public void RemoveSourceChanged(Action<DeviceControl, DeviceControl> action) { sourceChanged -= action; }
    void RaiseSourceChanged(PlaybackBinding oldBinding, PlaybackBinding newBinding)
    {
        // The sync mode is applied first, so the new source's transport is already configured when
        // the session controller and the listeners see it.
        ApplySyncMode();

        var song = GetHost() as SongProject;
        if (song != null)
            song.GetSessionController().ReplaceEntry(this);

        if (sourceChanged != null)
            sourceChanged(oldBinding == null ? null : oldBinding.GetIndicator(), newBinding == null ? null : newBinding.GetIndicator());
    }

    public void AddActiveSourceChanged(Action<DeviceControl, DeviceControl> action) { activeSourceChanged += action; }
    public void RemoveActiveSourceChanged(Action<DeviceControl, DeviceControl> action) { activeSourceChanged -= action; }
    void RaiseActiveSourceChanged(PlaybackBinding oldBinding, PlaybackBinding newBinding)
    {
        if (activeSourceChanged != null)
            activeSourceChanged(oldBinding == null ? null : oldBinding.GetIndicator(), newBinding == null ? null : newBinding.GetIndicator());
    }

    /// <summary>
    /// A pending binding wins over the active one, so transport commands and state queries go to
    /// the newly selected file even before the swap; with no selection the result is null even if a
    /// binding is still active.
    /// </summary>
    public DeviceControl CurrentSource()
    {
        if (selectedFileIndex == -1)
            return null;
        if (pendingBinding != null)
            return pendingBinding.GetIndicator();
        if (activeBinding != null)
            return activeBinding.GetIndicator();
        return null;
    }

    public AudioOutput2 GetActiveSourceHandle()
    {
        if (activeBinding == null)
            return null;

        return activeBinding.GetOutput();
    }

    /// <summary>
    /// Returns null when no binding is active, so callers must check for null before calling the
    /// result.
    /// </summary>
    public Func<bool> GetPlayingCheck()
    {
        if (activeBinding == null)
            return null;

        return activeBinding.GetEnabledCheck();
    }

    #endregion

    #region Transport

    public void StopTransport()
    {
        var source = CurrentSource();
        if (source != null)
            source.GetLink().Play();

        SynchronizeState();
    }

    public void PauseTransport()
    {
        var source = CurrentSource();
        if (source != null)
            source.GetLink().Stop();

        SynchronizeState();
    }

    public void StartTransport()
    {
        var source = CurrentSource();
        if (source != null)
            source.GetLink().Rewind();

        SynchronizeState();
    }

    public void ToggleStartStop()
    {
        // Check current state
        if (GetTransportState() == TransportState.Playing)
        {
            StartTransport();
            return;
        }

        StopTransport();
    }

    public void TogglePause()
    {
        // Check current state
        if (GetTransportState() == TransportState.Playing)
        {
            PauseTransport();
            return;
        }

        StopTransport();
    }

    /// <summary>
    /// With no current source the player reports Stopped.
    /// </summary>
    public TransportState GetTransportState()
    {
        var source = CurrentSource();
        if (source != null)
            return source.GetLink().GetTransportState();
        else
            return TransportState.Stopped;
    }

    /// <summary>
    /// Registered as a transport-changed handler on the active binding's link in OnRecording;
    /// OnChanged runs on every call, and observers run only when the state differs from the last
    /// one recorded.
    /// </summary>
    void SynchronizeState()
    {
        if (GetTransportState() != oldTransportState)
        {
            oldTransportState = GetTransportState();

            if (transportStateChanged != null)
                transportStateChanged();
        }

        OnChanged();
    }

    #region Transport state changed observers

    public void AddTransportStateChanged(Action action) { transportStateChanged += action; }
    public void RemoveTransportStateChanged(Action action) { transportStateChanged -= action; }

    #endregion

    #endregion

    #region File management

    public List<SongSettings> GetFiles()
    {
        return files;
    }

    /// <summary>
    /// Previously linked files are detached first. When nothing valid was selected and the old list
    /// was empty, the first new file is selected; otherwise the old selection is looked up by name
    /// in the new list and the binding is rebuilt.
    /// </summary>
    public void SetFiles(List<SongSettings> update)
    {
        if (files != null)
            files.ForEach(x => x.SetMediaSource(null));

        // Set the selected file index
        if (GetSelectedIndex() < 0)
        {
            // files.Count still refers to the old list at this point, because the assignment
            // happens inside the branches.
            if (files.Count == 0 && update.Count != 0)
            {
                // Important to set the files before setting that file index
                // to ensure that the first file becomes selected.
                files = update;
                SelectFile(0);
            }
            else
            {
                files = update;
            }
        }
        else
        {
            // The selection is kept by track name, not by index, because the new list can be
            // reordered.
            var oldSelectedFile = SelectedFileName;
            files = update;
            selectedFileIndex = IndexOfFile(oldSelectedFile);
            UpdateBinding();
        }

        // Update saved states of renamed files
        foreach (var file in from x in files where x.GetTrackName() != x.label select x)
        {
            // A file whose track name differs from its label has been renamed, so every saved
            // state that still names the old label is moved to the new track name; otherwise a
            // recalled state would select nothing.
            foreach (var state in from x in stateManager.EnumerateStates() where x.SelectedFileName2 == file.label select x)
                state.SelectedFileName2 = file.GetTrackName();
        }

        // Update file object
        if (files != null)
            files.ForEach(x => x.SetMediaSource(this));

        // Passes false as the modified flag, unlike AddFiles and ReplaceFile, which ask the state
        // manager.
        OnModified(false, ModifySource.MediaPlayerFiles);
    }

    /// <summary>
    /// Every file in the list, added ones included, is linked to this player. The first added file
    /// becomes selected. When nothing is added, neither the selection nor the modified flag changes.
    /// </summary>
    public void AddFiles(IEnumerable<SongSettings> addFiles)
    {
        // Add
        int oldCount = files.Count;
        // Every file in the list is relinked, not just the new ones, so earlier entries added
        // without an owner are linked as well.
        files.AddRange(addFiles);
        files.ForEach(x => x.SetMediaSource(this));

        // Select the first of the added files
        if (files.Count > oldCount)
        {
            SelectFile(oldCount);
            // Bit 1 is the selected-file bit, the same one LoadState and MergeStates use for the
            // file selection.
            OnModified(stateManager.GetExternalBehaviourFlag(1), ModifySource.MediaPlayerAddFiles);
        }
    }

    /// <summary>
    /// Does nothing when no file is selected; otherwise the selected slot is overwritten in place,
    /// so the index stays the same while the file object changes.
    /// </summary>
    public void ReplaceFile(SongSettings newFile)
    {
        if (GetSelectedIndex() < 0)
            return;

        // Get old file
        var oldFileName = CurrentFile().GetTrackName();

        // Replace
        files[GetSelectedIndex()] = newFile;

        // Fix up saved file states
        if (newFile.GetTrackName() != oldFileName)
        {
            // Saved states that pointed at the old track name now point at the replacement, so
            // recalled states still select this slot.
            foreach (var item in from x in stateManager.EnumerateStates() where x.SelectedFileName2 == oldFileName select x)
                item.SelectedFileName2 = newFile.GetTrackName();
        }

        UpdateBinding();
        OnModified(stateManager.GetExternalBehaviourFlag(1), ModifySource.MediaPlayerReplaceFile);
    }

    /// <summary>
    /// A lazy iterator, so no file is created until the result is enumerated. Each file it creates
    /// is added to r, a copy of newFiles, so names stay unique both against the given files and
    /// against earlier files from the same call. Names that are not audio or MIDI files are
    /// skipped.
    /// </summary>
    public static IEnumerable<SongSettings> EnumerateFiles(MediaPlayerRack owner, IEnumerable<SongSettings> newFiles, IEnumerable<string> existingFileNames)
    {
        var r = newFiles.ToList();
        // Matches a leading number followed by "bpm", ignoring case, at the start of the track
        // name.
        var re = new Regex(@"^(\d+)bpm", RegexOptions.IgnoreCase);
        foreach (var fileName in existingFileNames)
        {
            SourceKind source = GetFileKind(fileName);
            if (source == SourceKind.Unknown)
                continue;

            var newFile = new SongSettings();
            newFile.SetTrackName(UniqueFileName(r, Path.GetFileNameWithoutExtension(fileName)));
            newFile.SetFilePath(fileName);

            if (source == SourceKind.Audio)
            {
                // Check for tempo specifier
                var m = re.Match(newFile.GetTrackName());
                int tempo;
                // A track named "90bpm groove" gets tempo 90, "400bpm x" falls outside 30 to 300
                // and gets 120, and "Groove" gets 120; a digit run too long for int also fails
                // TryParse and gets 120.
                if (m.Success && int.TryParse(m.Groups[1].ToString(), out tempo) && tempo >= 30 && tempo <= 300)
                {
                    newFile.SetTempo(tempo);
                }
                else
                {
                    newFile.SetTempo(120);
                }

                // Only audio files get the 4/4 time signature here; MIDI files keep whatever
                // SongSettings starts with.
                newFile.SetTimeSignature(new TimeSignature2(4, 4));
            }
            // Port assignments are built for both kinds of file, after the audio-only settings
            // have been applied.
            newFile.BuildPortAssignments(owner);

            r.Add(newFile);
            yield return newFile;
        }
    }

    /// <summary>
    /// The bare name is tried first and suffixes start at 2: if "Song" and "Song_2" exist, the
    /// result is "Song_3". The loop runs until a free name is found.
    /// </summary>
    static string UniqueFileName(IEnumerable<SongSettings> existingFiles, string newFileName)
    {
        int tryNumber = 1;
        var tryFileName = newFileName;
        while (existingFiles.Any(x => x.GetTrackName() == tryFileName))
        {
            tryNumber++;
            tryFileName = string.Format("{0}_{1}", newFileName, tryNumber);
        }

        return tryFileName;
    }

    public static SourceKind GetFileKind(string fileName)
    {
        if (fileName == null)
            return SourceKind.Unknown;

        string extension = Path.GetExtension(fileName);
        // When the extension starts with the looked-up prefix, one leading character is removed
        // before it is compared with the extension lists.
        if (extension.StartsWith(StringTable2.Lookup(-1952069575)))
            extension = extension.Substring(1);

        // The comparison uses the invariant culture and ignores case, so upper-case and lower-case
        // extensions classify the same way.
        if (AudioFileExtensions.Contains(extension, StringComparer.InvariantCultureIgnoreCase))
            return SourceKind.Audio;

        if (MidiFileExtensions.Contains(extension, StringComparer.InvariantCultureIgnoreCase))
            return SourceKind.Midi;

        return SourceKind.Unknown;
    }

    /// <summary>
    /// A missing file throws FileNotFoundException before the kind is checked; an existing file of
    /// unknown kind throws InvalidOperationException.
    /// </summary>
    public static DeviceControl OpenSource(string fileName)
    {
        if (!File.Exists(fileName))
            throw new FileNotFoundException(string.Format(StringTable2.Lookup(-1952162633), fileName));

        SourceKind kind = GetFileKind(fileName);
        if (kind == SourceKind.Audio)
            return new AudioStreamHost(fileName);
        if (kind == SourceKind.Midi)
            return new FileDevice(fileName);

        throw new InvalidOperationException(string.Format(StringTable2.Lookup(-1952162472), fileName));
    }

    public int FileCount
    {
        get { return GetFiles().Count; }
    }

    public int SelectedFileIndex
    {
        get { return GetSelectedIndex(); }
        set { SelectFile(value); }
    }

    public string GetFileNameAt(int index)
    {
        // The index is not checked here; a value outside 0 to FileCount-1 makes the list indexer
        // throw ArgumentOutOfRangeException.
        return GetFiles()[index].GetTrackName();
    }

    public override void OnFileOpened(string fileName)
    {
        base.OnFileOpened(fileName);
        GetFiles().ForEach(x => x.SetRelativeFilePath(fileName));
    }

    public override void OnFileClosed(string fileName)
    {
        base.OnFileClosed(fileName);
        GetFiles().ForEach(x => x.ResolveFilePath(fileName));
    }

    #endregion

    #region Ports

    /// <summary>
    /// Appends one audio group with two channels and one MIDI endpoint, each linked to this player,
    /// without clearing any ports already present.
    /// </summary>
    public void AddDefaultPorts()
    {
        // Create default ports
        var audioPort = new ChannelGroup2
        {
            Name = Localizer.Localize(StringTable2.Lookup(-1952162580)),
        };
        audioPort.GetChannels().Add(new PortAssignmentSet { Name = Localizer.Localize(StringTable2.Lookup(-1952101100)) });
        audioPort.GetChannels().Add(new PortAssignmentSet { Name = Localizer.Localize(StringTable2.Lookup(-1952101111)) });
        audioPort.SetSettings(this);
        audioPorts.Add(audioPort);

        var midiPort = new MidiEndpoint
        {
            Name = Localizer.Localize(StringTable2.Lookup(-1952139211)),
        };
        midiPort.SetAudioGraph(this);
        midiPorts.Add(midiPort);
    }

    public List<MidiEndpoint> GetMidiPorts()
    {
        return midiPorts;
    }

    /// <summary>
    /// The old ports are unlinked before the new ones are linked; a null list is allowed and leaves
    /// the player with no MIDI ports.
    /// </summary>
    public void SetMidiPorts(List<MidiEndpoint> ports)
    {
        // Detach from current
        if (midiPorts != null)
            midiPorts.ForEach(x => x.SetAudioGraph(null));

        midiPorts = ports;
        if (midiPorts != null)
            midiPorts.ForEach(x => x.SetAudioGraph(this));

        // Update everything
        Refresh();
        OnModified(false, ModifySource.MediaPlayerMidiPorts);
    }

    public List<ChannelGroup2> GetAudioPorts()
    {
        return audioPorts;
    }

    public List<MidiEndpoint> BuildMidiPortsForFiles()
    {
        // figure out the new list
        var list = Serializer.Clone<List<MidiEndpoint>>(midiPorts);

        // flag usage
        foreach (var file in from x in files where x.GetMediaKind() == SourceKind.Midi select x)
        {
            if (file.midiPortAssignments == null)
                continue;
            foreach (var routing in file.midiPortAssignments)
            {
                // Routes are matched to ports by name; a route that names a missing port is
                // ignored, and with duplicate names only the first port is used.
                var port = list.FirstOrDefault(x => x.Name == routing.PortName);
                if (port != null)
                {
                    port.RegisterChannel(file, routing);
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Clears every file's MIDI assignments and then flushes the channels registered on the new
    /// ports. The replaced list is kept in oldMidiPorts; two commits before OnRecording keep only
    /// the list from just before the second commit.
    /// </summary>
    public void CommitMidiPorts(List<MidiEndpoint> ports)
    {
        // Flag unused
        GetFiles().ForEach(x => x.midiPortAssignments = null);
        ports.ForEach(x => x.FlushChannels());

        // Save old ports
        oldMidiPorts = midiPorts;

        // Commit new
        midiPorts = ports;
        midiPorts.ForEach(x => x.SetAudioGraph(this));
        Refresh();
        OnModified(false, ModifySource.MediaPlayerCommitMidiPorts);
    }

    public List<ChannelGroup2> BuildAudioPortsForFiles()
    {
        var list = Serializer.Clone<List<ChannelGroup2>>(audioPorts);

        // Only audio files that have assignments take part; a route must match both a group by
        // name and a channel within that group by its PortChannel name.
        foreach (var file in from x in files where x.GetMediaKind() == SourceKind.Audio && x.audioPortAssignments != null select x)
        {
            foreach (var route in file.audioPortAssignments)
            {
                var port = list.FirstOrDefault(x => x.Name == route.PortName);
                if (port != null)
                {
                    var channel = port.GetChannels().FirstOrDefault(x => x.Name == route.PortChannel);
                    if (channel != null)
                        channel.AddRoute(file, route);
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Same sequence as CommitMidiPorts: clear the file assignments, notify the new channels, keep
    /// the old list for the lifecycle hooks, and link and refresh the new ports.
    /// </summary>
    public void CommitAudioPorts(List<ChannelGroup2> ports)
    {
        GetFiles().ForEach(x => x.audioPortAssignments = null);
        ports.ForEach(x => x.NotifyChannels());
        oldAudioPorts = audioPorts;
        audioPorts = ports;
        audioPorts.ForEach(x => x.SetSettings(this));
        Refresh();
        OnModified(false, ModifySource.MediaPlayerAudioPorts);
    }

    /// <summary>
    /// The all flag is ignored; the primary ports are the MIDI endpoints, the backup ports are the
    /// audio groups, and the secondary and auxiliary port lists are always empty.
    /// </summary>
    public override IEnumerable<string> GetPrimaryPorts(bool all)
    {
        if (GetMidiPorts() == null)
            return Enumerable.Empty<string>();

        return GetMidiPorts().Select(x => x.Name);
    }

    public override IEnumerable<string> GetSecondaryPorts(bool all)
    {
        yield break;
    }

    public override IEnumerable<string> GetBackupPorts(bool all)
    {
        if (audioPorts == null)
            return Enumerable.Empty<string>();

        return audioPorts.Select(x => x.Name);
    }

    public override IEnumerable<string> GetAuxiliaryPorts(bool all)
    {
        yield break;
    }

    /// <summary>
    /// Returns the Input of the first MIDI endpoint with that name, while FindChild returns the
    /// Output of the same endpoint.
    /// </summary>
    public override ChildCollectionHost FindInput(string name)
    {
        if (GetMidiPorts() == null)
            return null;

        var port = GetMidiPorts().FirstOrDefault(x => x.Name == name);
        if (port != null)
            return port.Input;

        return null;
    }

    public override ConnectionNode FindChild(string name)
    {
        if (GetMidiPorts() == null)
            return null;

        var port = GetMidiPorts().FirstOrDefault(x => x.Name == name);
        if (port != null)
            return port.Output;

        return null;
    }

    public override NativeHookHost FindHook(string name)
    {
        return null;
    }

    public override AudioNode FindAudioNode(string name)
    {
        if (audioPorts == null)
            return null;

        // Read-only audio groups are skipped, so their names never resolve to an audio node.
        var port = audioPorts.FirstOrDefault(x => !x.IsReadOnly && x.Name == name);
        if (port == null)
            return null;

        return port.GetOutput();
    }

    public override MixerChannelGroup FindDevice(string name)
    {
        return null;
    }

    public override string GetInputLabel(string name)
    {
        if (GetMidiPorts() != null && GetMidiPorts().Any(x => x.Name == name))
            return name;

        return null;
    }

    public override string GetOutputLabel(string name)
    {
        return null;
    }

    public override string GetPortLabel(string name)
    {
        if (audioPorts != null && audioPorts.Any(x => x.Name == name))
            return name;

        return null;
    }

    public override string GetAuxiliaryLabel(string name)
    {
        return null;
    }

    #endregion

    #region Gain

    public float Gain
    {
        get { return gain; }
        set
        {
            // Only gain skips an unchanged value, so setting the same gain again neither touches
            // the outputs nor marks anything modified; the other level setters always do both.
            if (gain == value)
                return;

            gain = value;
            if (activeBinding != null)
                activeBinding.SetGain(gain);

            // Port outputs are updated only while the player is enabled; the stored gain is still
            // kept, and OnUnprepare applies it to the next binding.
            if (IsEnabled())
            {
                foreach (var port in audioPorts)
                    port.GetOutput().SetGain(value);
            }

            OnChanged();
            OnModified(stateManager.GetExternalBehaviourFlag(2), ModifySource.MediaPlayerGain);
        }
    }

    public float Speed
    {
        get { return speed; }
        set
        {
            speed = value;
            // The active binding receives the new speed at once; a pending binding receives it in
            // OnUnprepare.
            if (activeBinding != null)
                activeBinding.SetMaximum(speed);

            OnChanged();
            OnModified(stateManager.GetExternalBehaviourFlag(4), ModifySource.MediaPlayerSpeed);
        }
    }

    public float PanPosition
    {
        get { return panPosition; }
        set
        {
            panPosition = value;
            if (IsEnabled())
            {
                foreach (var port in audioPorts)
                    port.GetOutput().SetOffset(panPosition);
            }

            OnChanged();
            OnModified(stateManager.GetExternalBehaviourFlag(8), ModifySource.MediaPlayerPan);
        }
    }

    public float FadePosition
    {
        get { return fadePosition; }
        set
        {
            fadePosition = value;
            if (IsEnabled())
            {
                foreach (var port in audioPorts)
                    port.GetOutput().SetBalance(fadePosition);
            }

            OnChanged();
            // Fade uses bit 8 like pan, because saved states store and restore both values
            // together under that bit.
            OnModified(stateManager.GetExternalBehaviourFlag(8), ModifySource.MediaPlayerFade);
        }
    }

    #endregion

    #region Editable static properties

    [Configurable("uiSettings", IsRequired = true)]
    public Dictionary<string, object> UISettings
    {
        get { return uiSettings; }
        set { uiSettings = value; }
    }

    public string GetUserNotes()
    {
        return userNotes;
    }

    public void SetUserNotes(string value)
    {
        userNotes = value;
        OnChanged();
    }

    public bool GetMusicalTimeFormat()
    {
        return musicalTimeFormat;
    }

    /// <summary>
    /// Unlike most setters, this neither raises OnChanged nor marks the document modified.
    /// </summary>
    public void SetMusicalTimeFormat(bool value)
    {
        musicalTimeFormat = value;
    }

    public bool GetResendControllers()
    {
        return resendControllers;
    }

    public void SetResendControllers(bool value)
    {
        resendControllers = value;
        if (activeBinding != null)
            activeBinding.SetMuted(value);

        OnModified(false, ModifySource.MediaPlayerResendControllers);
    }

    public override bool IsRoutable()
    {
        // The player can be routed only when the media-player edition is present, the same check
        // that GetNowPlayingText uses to replace its text.
        return AppInfo.HasEdition(FeatureFlag.MediaPlayers);
    }

    public PluginChain GetPlayerHost()
    {
        return pluginChain;
    }

    #endregion

    #region Lifecycle

    public override void OnChanging()
    {
        savedSyncMode = syncMode;
        base.OnChanging();
    }

    /// <summary>
    /// Ports are attached and outputs built before the binding is created. A binding is created
    /// only if UpdateBinding has not already staged one, because UpdateBinding returns early while
    /// the player is disabled.
    /// </summary>
    public override void Enable()
    {
        base.Enable();
        GetMidiPorts().ForEach(x => x.AttachPorts());
        GetAudioPorts().ForEach(x => x.BuildOutput());
        if (pendingBinding == null)
            pendingBinding = CreateBinding();

        pluginChain.SetLabel(ReadName());
        // The chain is labelled with the current name each time the player is enabled, so a rename
        // shows after the next enable.
        pluginChain.Attach(GetHost().GetActivationContext().GetAudioCore());
    }

    public override void OnUpdated()
    {
        base.OnUpdated();
        (oldMidiPorts ?? midiPorts).ForEach(x => x.OnDetached());
        (oldAudioPorts ?? audioPorts).ForEach(x => x.Initialize());
        // Marks the current binding for retirement, so OnRecording replaces it with whatever is
        // pending.
        retiringBinding = activeBinding;
    }

    public override void OnStarting()
    {
        base.OnStarting();
        // Listeners are notified only when a swap is actually staged.
        if (pendingBinding != null || retiringBinding != null)
            RaiseActiveSourceChanged(retiringBinding, pendingBinding);
    }

    public override void OnConnectionsChanged()
    {
        base.OnConnectionsChanged();
        // Only the retiring binding is detached here; the pending one is attached later, in
        // OnUnprepare.
        if (retiringBinding != null)
            retiringBinding.Detach();
    }

    public override void OnPrepare()
    {
        base.OnPrepare();
        if (retiringBinding != null)
            retiringBinding.GetIndicator().GetLink().Rewind();
    }

    public override void OnUnprepare()
    {
        base.OnUnprepare();
        // The newly attached binding takes the player's current gain and speed, so changes made
        // while it was pending are not lost.
        if (pendingBinding != null)
        {
            pendingBinding.Attach(pluginChain);
            pendingBinding.SetGain(gain);
            pendingBinding.SetMaximum(speed);
        }
        if (retiringBinding != null)
            retiringBinding.Refresh();
    }

    public override void OnReset()
    {
        base.OnReset();
    }

    public override void Disable()
    {
        // The chain's detach is scheduled before the base class disables the player.
        pluginChain.ScheduleDetach();
        base.Disable();
    }

    /// <summary>
    /// Releases the replaced port lists if a commit is pending, otherwise the live ones, and
    /// unlinks any replaced lists from this player.
    /// </summary>
    public override void OnSaving()
    {
        (oldMidiPorts ?? midiPorts).ForEach(x => x.DetachPorts());
        (oldAudioPorts ?? audioPorts).ForEach(x => x.ReleaseOutput());
        if (oldAudioPorts != null)
            oldAudioPorts.ForEach(x => x.SetSettings(null));
        if (oldMidiPorts != null)
            oldMidiPorts.ForEach(x => x.SetAudioGraph(null));

        base.OnSaving();
    }

    public override void OnRecording()
    {
        base.OnRecording();
        // The pending binding becomes active and SynchronizeState moves from the old transport to
        // the new one, so transport events keep reaching the player.
        if (pendingBinding != null)
        {
            activeBinding = pendingBinding;
            activeBinding.GetIndicator().GetLink().AddTransportChangedHandler(SynchronizeState);
        }
        if (retiringBinding != null)
        {
            retiringBinding.GetIndicator().GetLink().RemoveTransportChangedHandler(SynchronizeState);
            retiringBinding.Resubscribe();
            // A retirement with nothing pending leaves the player with no active binding; with
            // neither binding staged, activeBinding is left as it was.
            if (pendingBinding == null)
                activeBinding = null;
        }
        if (retiringBinding != null || pendingBinding != null)
            RaiseSourceChanged(retiringBinding, pendingBinding);

        // All staging fields are reset, so the next selection change or port commit starts from a
        // clean state.
        pendingBinding = null;
        retiringBinding = null;
        oldAudioPorts = null;
        oldMidiPorts = null;
    }

    #endregion

    #region State support

    /// <summary>
    /// Write-only configuration entries that pass saved states and the behaviour mask straight to
    /// the state store.
    /// </summary>
    [Configurable("states", IsHidden = true)]
    Dictionary<long, PlayerState> UpdatedSavedStates
    {
        set { stateManager.SetStates(value); }
    }

    [Configurable("stateBehaviour", IsHidden = true)]
    int UpdatedStateBehaviour
    {
        set { stateManager.SetBehaviour(value); }
    }

    string IStateful<PlayerState>.ObjectKindName
    {
        get { return StringTable2.Lookup(-1952162657); }
    }

    /// <summary>
    /// The fields filter is not used; every setting is captured, and filtering happens on load and
    /// merge.
    /// </summary>
    PlayerState IStateful<PlayerState>.SaveState(FlagSet fields)
    {
        var state = new PlayerState();
        state.SelectedFileName2 = SelectedFileName;
        state.SelectedFilePlayRange = GetEntryName();
        state.Solo = Solo;
        state.SoloControl = SoloControl;
        state.GainLevel = Gain;
        state.Speed = Speed;
        state.PanPosition = PanPosition;
        state.FadePosition = FadePosition;
        state.UserNotes = GetUserNotes();
        state.SlotColor = Color;
        state.SyncMode = GetSyncMode();

        return state;
    }

    /// <summary>
    /// A missing state records no file, so recalling it clears the selection.
    /// </summary>
    PlayerState IStateful<PlayerState>.CreateMissingState()
    {
        return new PlayerState()
        {
            SavedBehaviour = 1,
            SelectedFileName2 = null     // ie; no file
        };
    }

    void IStateful<PlayerState>.LoadState(PlayerState state, FlagSet filter)
    {
        AudioEngine.SystemTimeMS();
        if (filter.Contains(1))
        {
            // The file is selected before the play range, so SelectEntryByName searches the newly
            // selected file; bit 64 has an effect only together with bit 1.
            SelectedFileName = state.SelectedFileName2;

            if (filter.Contains(64))
                SelectEntryByName(state.SelectedFilePlayRange);
        }
        // Solo and solo control are assigned to the fields directly, so recalling a state skips
        // the undo record and the modified flag that the Solo setter and SetSoloControl produce.
        if (filter.Contains(512))
            solo = state.Solo;
        if (filter.Contains(256))
            soloControl = state.SoloControl;
        // Gain, speed, pan and fade go through their property setters, so outputs and bindings are
        // updated at once.
        if (filter.Contains(2))
            Gain = state.GainLevel;
        if (filter.Contains(4))
            Speed = state.Speed;
        if (filter.Contains(8))
        {
            PanPosition = state.PanPosition;
            FadePosition = state.FadePosition;
        }
        if (filter.Contains(16))
            SetUserNotes(state.UserNotes);
        if (filter.Contains(32))
            Color = state.SlotColor;
        if (filter.Contains(128))
            SetSyncMode(state.SyncMode);
        AudioEngine.SystemTimeMS();
    }

    /// <summary>
    /// Uses the same bit mapping as LoadState, including the rule that the play range is merged
    /// only together with the file.
    /// </summary>
    void IStateful<PlayerState>.MergeStates(PlayerState state, PlayerState newState, FlagSet mergeFields)
    {
        if (mergeFields.Contains(1))
        {
            state.SelectedFileName2 = newState.SelectedFileName2;

            if (mergeFields.Contains(64))
                state.SelectedFilePlayRange = newState.SelectedFilePlayRange;
        }
        if (mergeFields.Contains(512))
            state.Solo = newState.Solo;
        if (mergeFields.Contains(256))
            state.SoloControl = newState.SoloControl;
        if (mergeFields.Contains(2))
            state.GainLevel = newState.GainLevel;
        if (mergeFields.Contains(4))
            state.Speed = newState.Speed;
        if (mergeFields.Contains(8))
        {
            state.PanPosition = newState.PanPosition;
            state.FadePosition = newState.FadePosition;
        }
        if (mergeFields.Contains(16))
            state.UserNotes = newState.UserNotes;
        if (mergeFields.Contains(32))
            state.SlotColor = newState.SlotColor;
        if (mergeFields.Contains(128))
            state.SyncMode = newState.SyncMode;
    }

    void IStateful<PlayerState>.SetModified(bool modified)
    {
        GetHost().MarkModified(modified, ModifySource.MediaPlayerStateManager);
    }

    public string GetStateTitle()
    {
        return string.Format(StringTable2.Lookup(-1952162679), UniqueId);
    }

    IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
    {
        // Each bit listed here is the one LoadState and MergeStates test for the same setting, and
        // the list order is the order in which the settings are yielded.
        yield return new IndexedText(128, Localizer.Localize(StringTable2.Lookup(-1952161908)));
        yield return new IndexedText(512, Localizer.Localize(StringTable2.Lookup(-1952119031)));
        yield return new IndexedText(256, Localizer.Localize(StringTable2.Lookup(-1952131928)));
        yield return new IndexedText(1, Localizer.Localize(StringTable2.Lookup(-1952161860)));
        yield return new IndexedText(64, Localizer.Localize(StringTable2.Lookup(-1952161880)));
        yield return new IndexedText(2, Localizer.Localize(StringTable2.Lookup(-1952163094)));
        yield return new IndexedText(4, Localizer.Localize(StringTable2.Lookup(-1952162734)));
        yield return new IndexedText(8, Localizer.Localize(StringTable2.Lookup(-1952162695)));
        yield return new IndexedText(16, Localizer.Localize(StringTable2.Lookup(-1952088004)));
        yield return new IndexedText(32, Localizer.Localize(StringTable2.Lookup(-1952088030)));
    }

    IStateManager IStatefulObject.GetStateManager()
    {
        return stateManager;
    }

    string IStatefulObject.GetObjectKindName()
    {
        return Localizer.Localize(StringTable2.Lookup(-1952162657));
    }

    RackDocument IStatefulObject.GetDocument()
    {
        return GetHost() as RackDocument;
    }

    #endregion

    #region Bindings

    string IBindingSource.GetStoredName()
    {
        return string.Format(StringTable2.Lookup(-1952162679), ReadName());
    }

    string IBindingSource.GetBindingDisplayName()
    {
        return ReadName();
    }

    IEnumerable<string> IBindingSource.GetBindingAliases()
    {
        yield break;
    }

    bool IBindingSource.__n7b1c92a38126d36a3ff79155()
    {
        return AppInfo.HasEdition(FeatureFlag.Bindings);
    }

    bool IBindingSource.CanBindAsTarget()
    {
        return true;
    }

    int IBindingSource.GetIndexLevelCount()
    {
        return 0;
    }

    BindingSource IBindingSource.ResolveBindingPoints(int[] indices)
    {
        // The adapter is created on first use and then cached; the indices are ignored because the
        // player reports no index levels.
        if (bindingSource == null)
            bindingSource = new BindingSourceAdapter(this);

        return bindingSource;
    }

    #endregion

    #region Plugin Sync

    public SyncMode GetSyncMode()
    {
        var song = GetHost() as SongProject;
        // Being the session's current player overrides the stored field, so such a player always
        // reports Master.
        if (song != null && song.GetSessionController().GetCurrent() == this)
            return SyncMode.Master;

        return syncMode;
    }

    /// <summary>
    /// No host or an unchanged mode does nothing. Choosing Master makes this player the session's
    /// current player, and leaving Master only clears the current player and returns, after which
    /// GetSyncMode reports the stored syncMode field.
    /// </summary>
    public void SetSyncMode(SyncMode value)
    {
        if (GetHost() == null)
            return;

        if (GetSyncMode() == value)
            return;

        if (value == SyncMode.Master)
        {
            // Become the master player
            var song = GetHost() as SongProject;
            song.GetSessionController().SetCurrent(this);
        }
        else
        {
            if (GetSyncMode() == SyncMode.Master)
            {
                // Clear the master player
                var song = GetHost() as SongProject;
                song.GetSessionController().SetCurrent(null);
                return;
            }

            syncMode = value;
            ApplySyncMode();
        }

        OnChanged();
        OnModified(false, ModifySource.MediaPlayerSyncMode);
    }

    /// <summary>
    /// Reads the stored field rather than GetSyncMode; Master has no case in the switch, so the
    /// link's slave mode is then left as it is.
    /// </summary>
    void ApplySyncMode()
    {
        if (CurrentSource() == null)
            return;

        var transport = CurrentSource().GetLink();
        if (transport == null)
            return;

        switch (syncMode)
        {
            case SyncMode.None:
                transport.SetSlaveMode(TransportSlaveMode.None);
                break;
            case SyncMode.SlaveRealtime:
                transport.SetSlaveMode(TransportSlaveMode.Realtime);
                break;
            case SyncMode.SlaveMusicalTime:
                transport.SetSlaveMode(TransportSlaveMode.MusicalTime);
                break;
        }
    }

    #endregion

    #region Control surface

    string IPluginControlSurface.GetDisplayName()
    {
        return ReadName();
    }

    string IPluginControlSurface.GetNotes()
    {
        return GetUserNotes();
    }

    string IPluginControlSurface.GetStatusText()
    {
        return GetNowPlayingText();
    }

    float IPluginControlSurface.GetValue()
    {
        // The control surface has no continuous value: reading always gives 0 and writing has no
        // effect.
        return 0f;
    }

    void IPluginControlSurface.SetValue(float value)
    {
    }

    #endregion

    #region View model

    string IViewModel.GetQualifiedName()
    {
        return ReadName();
    }

    string IViewModel.GetDisplayName()
    {
        return StringTable2.Lookup(-1952162434) + ReadName();
    }

    HostTransport IViewModel.GetTransport()
    {
        // The transport comes from CurrentSource, so a pending binding's transport is shown before
        // the swap happens.
        if (CurrentSource() != null)
            return CurrentSource().GetLink();

        return null;
    }

    void IViewModel.OnDeactivated()
    {
        OnChanged();
    }

    void IViewModel.OnActivated()
    {
        OnChanged();
    }

    #endregion

    #region Solo

    public bool Solo
    {
        get { return solo; }
        set
        {
            // The host records the change before the value is set, and is told its content changed
            // after.
            GetHost().RecordChange(StringTable2.Lookup(-1952162453));
            solo = value;
            GetHost().NotifyContentChanged();
            OnModified(stateManager.GetExternalBehaviourFlag(512), ModifySource.PluginSolo);
        }
    }

    public bool SoloControl
    {
        get { return soloControl; }
    }

    public void SetSoloControl(bool value)
    {
        GetHost().RecordChange(StringTable2.Lookup(-1952162532));
        soloControl = value;
        GetHost().NotifyContentChanged();
        OnModified(stateManager.GetExternalBehaviourFlag(256), ModifySource.PluginSoloControl);
    }

    #endregion

    /// <summary>
    /// Snapshot of one player's settings; each field is saved, merged and restored under its own
    /// behaviour bit, except pan and fade, which share bit 8.
    /// </summary>
    public sealed class PlayerState : BehaviourSettings
    {
        [Configurable("selectedFileName")]
        public string SelectedFileName2;
        [Configurable("selectedFilePlayRange")]
        public string SelectedFilePlayRange;
        [Configurable("solo")]
        public bool Solo;
        [Configurable("soloControl")]
        public bool SoloControl;
        [Configurable("gainLevel")]
        public float GainLevel;
        [Configurable("speed")]
        public float Speed;
        [Configurable("panPosition")]
        public float PanPosition;
        [Configurable("fadePosition")]
        public float FadePosition;
        [Configurable("userNotes")]
        public string UserNotes;
        [Configurable("slotColor")]
        public BasicColor SlotColor;
        [Configurable("syncMode")]
        public SyncMode SyncMode;
    }

    public sealed class EmptyConfig
    {
    }
}
