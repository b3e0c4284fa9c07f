/*
 * Scans a set list for broken references and writes them to a ReportBuilder log. Export opens each
 * existing song file through LoadRackItem, and ProcessRackContents walks that document's routable
 * objects, MIDI bindings and trigger changes, passing them to ProcessRoutable, CheckBinding, the
 * Check methods and ProcessRackItem. Racks found behind rack hosts are queued in _rackInstances
 * and scanned in a second pass. Every problem goes through Report, which sets the error flag and,
 * while ForEachScene runs, names the affected scene. _currentItem, _currentSubItem and
 * _currentScene are saved and restored around each nested step, so the context follows the
 * recursion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cantabile.Racks;

/// <summary>
/// Walks the songs of a set list and the racks they use, and reports missing files,
/// plugins, routes, bindings and states.
/// </summary>
internal sealed class RackExporter
{
    /// <summary>
    /// Every section and problem line goes into this log, and GetLog returns this same instance.
    /// </summary>
    ReportBuilder _report;
    RackDocument _currentItem;
    object _currentSubItem;
    /// <summary>
    /// This is non-null only inside ForEachScene, and Report uses it to add a line naming the
    /// scene.
    /// </summary>
    Scene _currentScene;
    bool _hasErrors;
    /// <summary>
    /// Holds the documents that LoadRackItem creates during one Export, so a second request for the
    /// same path reuses them. ClearPending empties it when Export ends.
    /// </summary>
    List<RackDocument> _loadedDocuments = new List<RackDocument>();
    /// <summary>
    /// Holds the racks found behind rack hosts. It grows while scanning is under way, which is why
    /// Export walks it by index.
    /// </summary>
    List<Rack> _rackInstances = new List<Rack>();
    /// <summary>
    /// Stops a song or rack from being scanned twice, for example a rack used by several hosts.
    /// </summary>
    HashSet<RackDocument> _alreadyProcessed = new HashSet<RackDocument>();
    /// <summary>
    /// Holds each missing path once per report, duplicates included, and Export lists it distinct
    /// and sorted.
    /// </summary>
    List<string> _missingFiles = new List<string>();

    public RackExporter()
    {
        _report = new ReportBuilder();
    }

    public ReportBuilder GetLog()
    {
        return _report;
    }

    /// <summary>
    /// Runs the whole scan inside one outer section. The finally closes that section and drops the
    /// document cache even if a scan throws. Only the document cache is cleared, so the visited
    /// set, rack list and missing list keep their contents if Export is called again on the same
    /// instance.
    /// </summary>
    public void Export(SetListModel setList)
    {
        _report.BeginSection(string.Format("Building webserver manifest for {0}", Path.GetFileNameWithoutExtension(setList.GetFilePath())), StringTable2.cca(-1951928948));
        try
        {
            _report.BeginSection("Scanning Engine", StringTable2.cca(-1951928958));

            // Scan all songs
            foreach (SongEntry song in setList.GetSongs().OfType<SongEntry>())
            {
                // CheckFileExists records and reports a missing song file, and the song is then
                // skipped.
                if (CheckFileExists(song.GetSongFile()))
                {
                    ProcessRackFile(song.GetSongFile());
                }
            }

            _report.EndSection(true);

            // Scan rack instances
            if (_rackInstances.Count > 0)
            {
                _report.BeginSection("Scanning Rack Instances", StringTable2.cca(-1951928958));
                // Count is read on every pass because ProcessSong can reach CheckRackHost, which
                // appends nested racks. A foreach would throw on that change, while this loop also
                // scans racks found inside racks.
                for (int i = 0; i < _rackInstances.Count; i++)
                {
                    ProcessSong(_rackInstances[i]);
                }
                _report.EndSection(true);
            }

            // Log missing files if any
            if (_missingFiles.Count > 0)
            {
                _report.BeginSection("Missing Files", StringTable2.cca(-1951928958));
                _report.SuppressSection();
                // A file referenced from several places was added once per reference. Distinct
                // collapses these and OrderBy sorts the paths, so two references to one path give
                // a single line.
                foreach (var f in _missingFiles.Distinct().OrderBy(x => x))
                {
                    Report(f, Array.Empty<object>());
                }
                _report.EndSection(false);
            }
        }
        finally
        {
            ClearPending();
            _report.EndSection(true);
        }
    }

    public bool HasErrors()
    {
        return _hasErrors;
    }

    /// <summary>
    /// Any call marks the run as failed, so HasErrors returns true after the first problem. Inside
    /// ForEachScene a line naming the scene comes first, then the formatted message, then one fixed
    /// line from the string table.
    /// </summary>
    public void Report(string message, object[] args)
    {
        _hasErrors = true;
        _report.SuppressSection();
        if (_currentScene != null)
        {
            _report.AddLine("Affected by: {0}", new object[] { _currentScene.GetName() });
        }
        _report.AddLine(message, args);
        _report.AddLine(StringTable2.cca(-1952101417));
    }

    /// <summary>
    /// Returns true when the path exists. Otherwise it adds the path to the missing list, reports a
    /// localized missing-file line and returns false, so the caller can skip the file.
    /// </summary>
    public bool CheckFileExists(string filename)
    {
        if (File.Exists(filename))
        {
            return true;
        }
        _missingFiles.Add(filename);
        Report(Localizer.Localize("Log_MissingFile"), new object[] { filename });
        return false;
    }

    public void ProcessRackFile(string path)
    {
        // LoadRackItem returns null after it has reported a load failure, so there is nothing to
        // scan.
        SongProject song = LoadRackItem<SongProject>(path);
        if (song == null)
            return;
        ProcessRack(song);
    }

    /// <summary>
    /// This method and ProcessSong share one visited set, so a document reached from a song and
    /// again from a rack host is walked only once.
    /// </summary>
    public void ProcessRack(SongProject song)
    {
        // Already processed?
        if (_alreadyProcessed.Contains(song))
            return;
        _alreadyProcessed.Add(song);
        ProcessRackContents(song);
    }

    public void ProcessSong(Rack rack)
    {
        // Already processed?
        if (_alreadyProcessed.Contains(rack))
            return;
        _alreadyProcessed.Add(rack);
        ProcessRackContents(rack);
    }

    /// <summary>
    /// Walks one document with what it needs set up for the scan, then puts everything back as it
    /// was. The engine is set as activation context only when none is present. Rack hosts with no
    /// loaded rack get one: file-based hosts receive a document from LoadRackItem, and the others
    /// load their own rack. The finally restores _currentItem and the context, and detaches or
    /// unloads only the racks attached here, so hosts that already had a rack are left alone.
    /// </summary>
    public void ProcessRackContents(RackDocument document)
    {
        RackDocument previousItem = _currentItem;
        _currentItem = document;
        MetronomeSettings previousContext = document.GetActivationContext();
        if (document.GetActivationContext() == null)
        {
            document.SetActivationContext(HostController.GetInstance().GetAudioEngine());
        }

        // Make sure child racks are available while scanning
        var attachedRacks = new Dictionary<RackHost2, Rack>();
        var loadedHosts = new List<RackHost2>();
        // A host whose file does not exist is left without a rack here. CheckRackHost reports the
        // missing file later, when ProcessRoutable reaches that host.
        foreach (RackHost2 host in document.GetObjects().OfType<RackHost2>().Where(x => x.GetLoadedRack() == null))
        {
            if (!string.IsNullOrEmpty(host.RackFile))
            {
                if (File.Exists(host.RackFile))
                {
                    Rack rack = LoadRackItem<Rack>(host.RackFile);
                    host.AttachRack(rack);
                    attachedRacks.Add(host, rack);
                }
            }
            else
            {
                host.LoadRack();
                loadedHosts.Add(host);
            }
        }

        // A document without a file path gets a title formatted from its display name, and a saved
        // one uses its file name without extension.
        _report.BeginSection(string.IsNullOrEmpty(document.GetFilePath()) ? string.Format(StringTable2.cca(-1951927698), document.GetNameOrFileName()) : Path.GetFileNameWithoutExtension(document.GetFilePath()), StringTable2.cca(-1951927792));
        try
        {
            _report.BeginSection(StringTable2.cca(-1952164264), StringTable2.cca(-1951927805));
            foreach (RoutableObject obj in document.GetObjects())
            {
                ProcessRoutable(obj);
            }
            _report.EndSection(false);

            if (document.GetMidiAssignments().GetBindings().Count() > 0)
            {
                _report.BeginSection(StringTable2.cca(-1952164320), StringTable2.cca(-1951927805));
                // The bindings are copied to a list so that each one can be numbered by its
                // position.
                List<ParameterBinding> bindings = document.GetMidiAssignments().GetBindings().ToList();
                for (int i = 0; i < bindings.Count; i++)
                {
                    ProcessRackItem(bindings[i], i);
                }
                _report.EndSection(false);
            }

            if (document.HasTriggerChanges())
            {
                _report.BeginSection(StringTable2.cca(-1952087123), StringTable2.cca(-1951927805));
                // Trigger changes are reported once per document, not once per trigger.
                Report(StringTable2.cca(-1951927759), new object[] { TriggerSlot.DefaultCaption });
                _report.EndSection(false);
            }
        }
        finally
        {
            _report.EndSection(false);
            _currentItem = previousItem;
            document.SetActivationContext(previousContext);
            foreach (KeyValuePair<RackHost2, Rack> pair in attachedRacks)
            {
                pair.Key.AttachRack(null);
            }
            foreach (RackHost2 host in loadedHosts)
            {
                host.UnloadRack();
            }
        }
    }

    /// <summary>
    /// Makes the object the current sub-item, checks each of its routes, then checks the references
    /// specific to its kind. Objects of other kinds only have their routes checked.
    /// </summary>
    public void ProcessRoutable(RoutableObject obj)
    {
        object previousSubItem = _currentSubItem;
        _currentSubItem = obj;
        _report.BeginSection(obj.ReadName(), StringTable2.cca(-1951927443));
        try
        {
            foreach (Connection connection in obj.GetRoutes())
            {
                CheckBinding(connection);
            }

            switch (obj.GetKind())
            {
                case RoutableObjectKind.MediaPlayer:
                    CheckMediaPlayer(obj as MediaPlayerRack);
                    break;

                case RoutableObjectKind.Plugin:
                    CheckPlugin(obj as PluginHost);
                    break;

                case RoutableObjectKind.RackHost:
                    CheckRackHost(obj as RackHost2);
                    break;
            }
        }
        finally
        {
            _currentSubItem = previousSubItem;
            _report.EndSection(false);
        }
    }

    /// <summary>
    /// Runs the action once for each state of the current document, with _currentScene set so that
    /// any reports name the scene. Nothing runs when the States edition is absent or no document is
    /// being scanned. The previous scene is restored even if the action throws.
    /// </summary>
    private void ForEachScene(Action<Scene> action)
    {
        if (!AppInfo.HasEdition(FeatureFlag.States))
            return;
        if (_currentItem == null)
            return;

        Scene previousScene = _currentScene;
        try
        {
            foreach (Scene scene in _currentItem.GetStates())
            {
                _currentScene = scene;
                action(scene);
            }
        }
        finally
        {
            _currentScene = previousScene;
        }
    }

    /// <summary>
    /// Checks one route in two phases: first its live ports and target, then the values saved in
    /// each state. Audio routes look up ports through port and auxiliary labels, and all other
    /// routes through input and output labels. A null label counts as a missing port. Disabled
    /// routes skip the live checks but still reach the state phase.
    /// </summary>
    public void CheckBinding(Connection connection)
    {
        if (connection.Enabled)
        {
            // Check the source port
            if (connection is AudioRouteObject)
            {
                if (connection.GetOwner().GetPortLabel(connection.GetSourcePort()) == null)
                {
                    Report(StringTable2.cca(-1951929174), new object[] { connection.GetSourcePort() });
                }
            }
            else if (connection.GetOwner().GetInputLabel(connection.GetSourcePort()) == null)
            {
                Report(StringTable2.cca(-1951929335), new object[] { connection.GetSourcePort() });
            }

            // A route with no target name or with the default target kind has nothing to resolve,
            // so target checks are skipped. The saved states below are still checked.
            if (!string.IsNullOrEmpty(connection.GetTargetName()) && connection.GetTargetKind() != default(RoutableObjectKind))
            {
                // Check the target
                RoutableObject target = connection.GetOwner().GetHost().FindObject(connection.GetTargetKind(), connection.GetTargetName());
                // FindObject searches the owner's host by kind and name. A null result means the
                // target is gone, and the port checks are skipped.
                if (target == null)
                {
                    Report(StringTable2.cca(-1951929126), new object[] { connection.GetTargetKind().ToString(), connection.GetTargetName() });
                }
                else if (connection is AudioRouteObject)
                {
                    if (target.GetAuxiliaryLabel(connection.GetTargetPort()) == null)
                    {
                        Report(StringTable2.cca(-1951927456), new object[] { connection.GetTargetPort(), target.ReadName() });
                    }
                }
                else if (target.GetOutputLabel(connection.GetTargetPort()) == null)
                {
                    Report(StringTable2.cca(-1951929114), new object[] { connection.GetTargetPort(), target.ReadName() });
                }
            }
        }

        // Check the saved states
        IStateManager stateReader = ((IStatefulObject)connection).GetStateManager();
        // MIDI routes read their saved state as MidiRoute.RouteState and return here. Every other
        // route falls through and has its state read as an audio route state.
        if (connection is MidiRoute)
        {
            ForEachScene(scene =>
            {
                var state = (MidiRoute.RouteState)stateReader.ExportState(scene.GetId());
                if (state == null)
                    return;
                // && binds tighter than ||, so a state is skipped when it is disabled itself, or
                // when the route is disabled and behaviour flag 1 is not set. For example, a
                // disabled route with flag 1 set and an enabled state is still checked.
                if (!connection.Enabled && !stateReader.GetBehaviourFlag(1) || !state.enabled)
                    return;

                // Flag 2 gates the source port check and flag 4 the target check, and both repeat
                // the live tests against the values saved in the state.
                if (stateReader.GetBehaviourFlag(2) && connection.GetOwner().GetInputLabel(state.sourcePort) == null)
                {
                    Report(StringTable2.cca(-1951929335), new object[] { state.sourcePort });
                }

                if (stateReader.GetBehaviourFlag(4))
                {
                    RoutableObject target = connection.GetOwner().GetHost().FindObject(state.targetKind, state.targetName);
                    if (target == null)
                    {
                        Report(StringTable2.cca(-1951929126), new object[] { state.targetKind.ToString(), state.targetName });
                        // With no target found there is nothing to look up a port on, so this
                        // scene stops here.
                        return;
                    }
                    if (target.GetOutputLabel(state.targetPort) == null)
                    {
                        Report(StringTable2.cca(-1951929114), new object[] { state.targetPort, target.ReadName() });
                    }
                }
            });
            return;
        }

        // Follows the same pattern as the MIDI branch, using port and auxiliary labels in place of
        // input and output labels.
        ForEachScene(scene =>
        {
            var state = (AudioRouteObject.RouteState)stateReader.ExportState(scene.GetId());
            if (state == null)
                return;
            if (!connection.Enabled && !stateReader.GetBehaviourFlag(1) || !state.enabled)
                return;

            if (stateReader.GetBehaviourFlag(2) && connection.GetOwner().GetPortLabel(state.sourcePort) == null)
            {
                Report(StringTable2.cca(-1951929174), new object[] { state.sourcePort });
            }

            if (stateReader.GetBehaviourFlag(4))
            {
                RoutableObject target = connection.GetOwner().GetHost().FindObject(state.targetKind, state.targetName);
                if (target == null)
                {
                    Report(StringTable2.cca(-1951929126), new object[] { state.targetKind.ToString(), state.targetName });
                    return;
                }
                if (target.GetAuxiliaryLabel(state.targetPort) == null)
                {
                    Report(StringTable2.cca(-1951928970), new object[] { state.targetPort, target.ReadName() });
                }
            }
        });
    }

    /// <summary>
    /// The plugin file is checked on disk only when ResolvePluginPath returns null, so a plugin
    /// that resolves is never reported.
    /// </summary>
    public void CheckPlugin(PluginHost plugin)
    {
        if (plugin.ResolvePluginPath() == null)
        {
            CheckFileExists(plugin.PluginPath);
        }
    }

    /// <summary>
    /// Each file entry is checked separately, so every missing entry adds its own report.
    /// </summary>
    public void CheckMediaPlayer(MediaPlayerRack player)
    {
        foreach (SongSettings file in player.GetFiles())
        {
            CheckFileExists(file.GetFilePath());
        }
    }

    /// <summary>
    /// Registers the host's rack for the second pass and checks the state names it selects. A
    /// file-based rack is loaded only if its file exists; otherwise the host's loaded rack is used,
    /// and a null rack ends the check.
    /// </summary>
    public void CheckRackHost(RackHost2 host)
    {
        Rack rack;
        if (!string.IsNullOrEmpty(host.RackFile))
        {
            if (!CheckFileExists(host.RackFile))
                return;
            rack = LoadRackItem<Rack>(host.RackFile);
        }
        else
        {
            rack = host.GetLoadedRack();
        }

        if (rack == null)
            return;

        // Export scans this list later, so a rack is added to it only once.
        if (!_rackInstances.Contains(rack))
        {
            _rackInstances.Add(rack);
        }

        // State names are checked only for song-controlled racks, and only when the States edition
        // is present.
        if (!rack.SongControlled)
            return;
        if (!AppInfo.HasEdition(FeatureFlag.States))
            return;

        // An empty state name selects nothing and is not checked, while a non-empty name must
        // match a state in the rack.
        if (!string.IsNullOrEmpty(host.RackState) && rack.FindStateByName(host.RackState) == null)
        {
            Report(StringTable2.cca(-1951929035), new object[] { host.RackState, rack.GetNameOrFileName() });
        }

        IStateManager stateReader = ((IStatefulObject)host).GetStateManager();
        // With flag 2 set, the selection saved in each scene is checked the same way.
        if (stateReader.GetBehaviourFlag(2))
        {
            ForEachScene(scene =>
            {
                var state = (RackHost2.RackHostState)stateReader.ExportState(scene.GetId());
                if (state == null)
                    return;
                if (!string.IsNullOrEmpty(state.SelectedState) && rack.FindStateByName(state.SelectedState) == null)
                {
                    Report(StringTable2.cca(-1951929035), new object[] { state.SelectedState, rack.GetNameOrFileName() });
                }
            });
        }
    }

    /// <summary>
    /// Checks one MIDI binding in its own section, numbered from one, so index 0 is shown as 1.
    /// Nothing happens without the Bindings edition. The live source and target are checked only
    /// while the binding is enabled. Saved states are checked when the States edition is present
    /// and flag 8 is set, with the same skip rule as routes.
    /// </summary>
    public void ProcessRackItem(ParameterBinding binding, int index)
    {
        if (!AppInfo.HasEdition(FeatureFlag.Bindings))
            return;

        object previousSubItem = _currentSubItem;
        _currentSubItem = binding;
        _report.BeginSection(string.Format(StringTable2.cca(-1951927516), index + 1), StringTable2.cca(-1951927443));
        try
        {
            if (binding.IsEnabled())
            {
                if (!string.IsNullOrEmpty(binding.GetSourceObject()) && binding.FindSourceTarget() == null)
                {
                    Report(StringTable2.cca(-1951927343), new object[] { binding.GetSourceObject() });
                }
                if (!string.IsNullOrEmpty(binding.GetTargetObject()) && binding.FindTargetBindingPoint() == null)
                {
                    Report(StringTable2.cca(-1951928890), new object[] { binding.GetTargetObject() });
                }
            }

            if (AppInfo.HasEdition(FeatureFlag.States))
            {
                IStateManager stateReader = ((IStatefulObject)binding).GetStateManager();
                if (stateReader.GetBehaviourFlag(8))
                {
                    ForEachScene(scene =>
                    {
                        var state = (ParameterBinding.SavedState)stateReader.ExportState(scene.GetId());
                        if (state == null)
                            return;
                        if (!binding.IsEnabled() && !stateReader.GetBehaviourFlag(1) || !state.enabled)
                            return;
                        if (!string.IsNullOrEmpty(state.targetObject) && binding.FindTargetByName(state.targetObject) == null)
                        {
                            Report(StringTable2.cca(-1951928890), new object[] { state.targetObject });
                        }
                    });
                }
            }
        }
        finally
        {
            _report.EndSection(false);
            _currentSubItem = previousSubItem;
        }
    }

    /// <summary>
    /// Drops only the documents this exporter created. Documents taken from the document store are
    /// not held here.
    /// </summary>
    public void ClearPending()
    {
        _loadedDocuments.Clear();
    }

    /// <summary>
    /// Looks for the document in three places in order: the application's open documents, this
    /// exporter's own cache matched by ItemRegistry.NamesEqual, and finally a new instance named
    /// and pathed after the file and added to the cache. So repeated requests for one path return
    /// the same object. Any exception is reported with the path and its message, and null is
    /// returned.
    /// </summary>
    public T LoadRackItem<T>(string path) where T : RackDocument, new()
    {
        try
        {
            // Already open?
            T item = HostController.GetInstance().GetDocumentStore().GetItem<T>(path);
            if (item != null)
                return item;

            // Already loaded by us?
            item = (T)_loadedDocuments.FirstOrDefault(x => ItemRegistry.NamesEqual(x.GetFilePath(), path));
            if (item != null)
                return item;

            item = new T();
            item.RenameRack(path);
            item.SetFilePath(path);
            _loadedDocuments.Add(item);
            return item;
        }
        catch (Exception ex)
        {
            Report(StringTable2.cca(-1951927310), new object[] { path, ex.Message });
            return default(T);
        }
    }
}
