/*
 * Keeps the host's list of scanned plug-ins, plus user lists of favourites, hidden plug-ins and
 * recent items, and builds filtered views of it. LoadPlugins or ScanPlugins installs a full list
 * through ResetAll, which clears the lists derived from it. Each Get method rebuilds its list on
 * first call and keeps it until a reset, or until the setter that changed its source clears it.
 * Favourite, hidden and recent entries are stored as file names or paths rather than object
 * references, so they last across rescans and are matched against the current list whenever a view
 * is rebuilt. Search and FindPlugin read these views to rank or resolve plug-ins.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable 67,169

using Cantabile;
using GuiKit;

public sealed class PluginLibrary
{
    /// <summary>
    /// The host supplies the audio engine state, backup file path and the stop and start calls that
    /// ScanPlugins and LoadPlugins use.
    /// </summary>
    public PluginLibrary(HostController host)
    {
        _host = host;
        ScanOnStartup = true;
    }

    private HostController _host;
    private string _vstPluginPath;
    private bool _scanOnStartup;
    private string _presetsFolder;

    [Configurable("defaultGroup")]
    public PluginGroup DefaultGroup = PluginGroup.AllPlugins;

    [Configurable("lastUsedGroup")]
    public PluginGroup LastUsedGroup = PluginGroup.AllPlugins;

    [Configurable("vstPluginPath")]
    public string VstPluginPath
    {
        get => _vstPluginPath;
        set => _vstPluginPath = value;
    }

    [Configurable("scanOnStartup")]
    public bool ScanOnStartup
    {
        get => _scanOnStartup;
        set => _scanOnStartup = value;
    }

    [Configurable("presetsFolder")]
    public string PresetsFolder
    {
        get => _presetsFolder;
        set => _presetsFolder = value;
    }

    // Cached lists
    private Dictionary<string, List<AudioDeviceInfo>> _pluginsById;
    /// <summary>
    /// Full list from the last load or successful scan, including entries of category NotAPlugin;
    /// every plug-in view is filtered from it, and it stays null until LoadPlugins or ScanPlugins
    /// has run.
    /// </summary>
    private List<AudioDeviceInfo> _allPlugins;
    /// <summary>
    /// Each cache below is null until its Get method first builds it; setting a field back to null
    /// is how a change forces a rebuild.
    /// </summary>
    private List<AudioDeviceInfo> _visiblePluginsCache;
    private List<AudioDeviceInfo> _instrumentsCache;
    private List<AudioDeviceInfo> _effectsCache;
    private List<AudioDeviceInfo> _otherPluginsCache;
    private List<AudioDeviceInfo> _favouritesCache;
    private List<AudioDeviceInfo> _hiddenPluginsCache;
    private List<AudioDeviceInfo> _recentItemsCache;
    private List<AudioDeviceInfo> _presetsCache;
    private List<AudioDeviceInfo> _recentPathPluginsCache;

    // Helper to get file name from path
    private static string GetPathFileName(string path)
    {
        // Only Path.DirectorySeparatorChar counts as a separator; a string without one is returned
        // as it is.
        var last = path.LastIndexOf(Path.DirectorySeparatorChar);
        if (last >= 0)
            return path.Substring(last + 1);
        else
            return path;
    }

    private static string GetPathWithoutExtension(string path)
    {
        string file = GetPathFileName(path);
        // Cuts at the first dot, not the last, so "Synth.x64.dll" gives "Synth".
        var dot = file.IndexOf('.');
        if (dot < 0)
            return file;

        return file.Substring(0, dot);
    }

    // Check whether a plugin is marked as a favourite
    [Configurable("favourites")]
    private List<string> _favouritesByFileName = null;

    /// <summary>
    /// Keyed by file name, so every plug-in sharing that file name in any folder changes together;
    /// the list is created on first use, and the favourites view is dropped so GetFavouritePlugins
    /// rebuilds it.
    /// </summary>
    public void SetFavourite(AudioDeviceInfo info, bool flag)
    {
        if (_favouritesByFileName == null)
            _favouritesByFileName = new List<string>();

        string fileName = GetPathFileName(info.Path);
        if (flag)
        {
            if (!_favouritesByFileName.Contains(fileName))
                _favouritesByFileName.Add(fileName);
        }
        else
        {
            // RemoveAll clears every copy of the name, not just the first.
            _favouritesByFileName.RemoveAll(x => x == fileName);
        }
        _favouritesCache = null;
    }

    public bool IsFavourite(AudioDeviceInfo info)
    {
        if (_favouritesByFileName == null)
            return false;

        string fileName = GetPathFileName(info.Path);
        return _favouritesByFileName.Contains(fileName);
    }

    [Configurable("hiddenPlugins")]
    private List<string> _hiddenPluginsByFileName = null;

    /// <summary>
    /// Passed to PluginScanner.Scan on every scan.
    /// </summary>
    public Func<PluginScanner.ScanProgress, bool> scanFilter;
    /// <summary>
    /// scanStarted runs before scanning, and scanFinished runs afterwards even when the scan
    /// throws; either may be null.
    /// </summary>
    public Action scanStarted;
    public Action scanFinished;

    /// <summary>
    /// Hidden state is keyed by file name. Every cache drawn from the visible plug-ins is reset
    /// here, through ResetAll.
    /// </summary>
    public void SetHidden(AudioDeviceInfo info, bool flag)
    {
        if (_hiddenPluginsByFileName == null)
            _hiddenPluginsByFileName = new List<string>();

        string fileName = GetPathFileName(info.Path);
        if (flag)
        {
            if (!_hiddenPluginsByFileName.Contains(fileName))
                _hiddenPluginsByFileName.Add(fileName);
        }
        else
        {
            _hiddenPluginsByFileName.RemoveAll(x => x == fileName);
        }

        // Passing the current list back makes ResetAll clear the visible, category, id, hidden and
        // recent-item caches without reloading anything.
        ResetAll(_allPlugins);
    }

    public bool IsHidden(AudioDeviceInfo info)
    {
        if (_hiddenPluginsByFileName == null)
            return false;

        string fileName = GetPathFileName(info.Path);
        return _hiddenPluginsByFileName.Contains(fileName);
    }

    // Recent list
    [Configurable("recent")]
    private List<string> _recentPlugins = null;

    /// <summary>
    /// Plug-ins with a platform are recorded by file name only, so GetRecentItems can still match
    /// them after a rescan finds them in another folder; items without a platform keep their full
    /// path, which GetRecentPathPlugins needs to see as rooted.
    /// </summary>
    public void AddRecent(AudioDeviceInfo info)
    {
        if (info.Platform == null)
            AddRecentPath(info.Path);
        else
        {
            string searcable = GetPathFileName(info.Path);
            AddRecentPath(searcable);
        }
    }

    public void AddRecentPath(string searcable)
    {
        string newKey = searcable;
        // Puts the key first, then the old list with that key removed, and keeps 16 entries: with
        // [A, B, C], adding B gives [B, A, C], and with 16 entries a new key drops the oldest.
        IEnumerable<string> query = Enumerable.Repeat(newKey, 1);
        if (_recentPlugins != null)
            query = query.Concat(_recentPlugins.Where(x => x != newKey));

        _recentPlugins = query.Take(16).ToList();
        // Both recent views read _recentPlugins, so both are cleared.
        _recentItemsCache = null;
        _recentPathPluginsCache = null;
    }

    // Fuzzy search plugins
    public IEnumerable<AudioDeviceInfo> Search(string search)
    {
        // Only null skips scoring; an empty string is still scored like any other search.
        if (search == null)
            return GetAllPlugins();

        // Compute scores
        foreach (var i in GetAllPlugins())
            i.Weight = i.Name == null ? 0 : FuzzyMatcher.Score(i.Name, search);

        // Score recent paths
        foreach (var i in GetRecentPathPlugins())
            i.Weight = i.Name == null ? 0 : FuzzyMatcher.Score(i.Name, search);

        // Items scoring zero are dropped; equal scores are ordered by GetPlatformPenalty, higher
        // first, then favourites ahead of the rest. Scores are stored in the shared objects'
        // Weight field and the ordering runs only when the result is enumerated, so the result
        // must be read before another Search overwrites them.
        return GetAllPlugins().Concat(GetRecentPathPlugins()).Where(x => x.Weight > 0).OrderByDescending(x => x.Weight)
            .ThenByDescending(x => x.GetPlatformPenalty())
            .ThenByDescending(x => IsFavourite(x) ? 1 : 0);
    }

    // Lookup a specific plugin
    public AudioDeviceInfo FindPlugin(string subType, string filePath)
    {
        // The id lookup is built from visible plug-ins only and is reset by ResetAll, which
        // SetHidden calls.
        if (_pluginsById == null)
        {
            // Ids match ignoring case; the lookup is built once, from visible plug-ins only, with
            // a list per id so several files can share one id.
            _pluginsById = new Dictionary<string, List<AudioDeviceInfo>>(StringComparer.InvariantCultureIgnoreCase);
            GetVisiblePlugins().ForEach(AddPluginToIdLookup);
        }

        List<AudioDeviceInfo> list = null;
        // An unknown id gives null.
        _pluginsById.TryGetValue(subType, out list);
        if (list == null)
            return null;

        // No other plugins with the same id?	
        if (list.Count == 1 || string.IsNullOrEmpty(filePath))
            return list[0];

        // The current platform tag decides which build to prefer when several entries share the
        // id.
        string p = Platform.IsX64 ? Constants.PLATFORM_CURRENT_64 : Constants.PLATFORM_CURRENT_32;

        // If we've got the file path, do an exact match on platform and file
        if (filePath != null)
        {
            // Fallbacks run from strictest to loosest: same platform and full path, then same
            // platform and base file name in any folder, then any entry on this platform, then the
            // same base name on any platform, then the first entry. For example, with a 32-bit and
            // a 64-bit entry on a 64-bit host, a path matching neither still resolves to the
            // 64-bit one.
            var exact = list.FirstOrDefault(x => x.Platform == p && ItemRegistry.NamesEqual(x.Path, filePath));
            if (exact != null)
                return exact;
        }

        // Make a key of just filename for this specified file
        string searchFilename = GetPathWithoutExtension(filePath);

        // Else exact match on platform and plugin file name, regardless of folder
        var plat = list.FirstOrDefault(x => x.Platform == p && string.Compare(GetPathWithoutExtension(x.Path), searchFilename, true) == 0);
        if (plat != null)
            return plat;

        // Else match on the right platform
        var match3 = list.FirstOrDefault(x => x.Platform == p);
        if (match3 != null)
            return match3;

        // Else search for just the same file name
        var match4 = list.FirstOrDefault(x => string.Compare(GetPathWithoutExtension(x.Path), searchFilename, true) == 0);
        if (match4 != null)
            return match4;

        // Ok, last shot, return the first
        return list[0];
    }

    // Plugins that aren't hidden
    public List<AudioDeviceInfo> GetVisiblePlugins()
    {
        if (_visiblePluginsCache == null)
        {
            // NotAPlugin entries are always left out, and hidden file names are matched ignoring
            // case.
            if (_hiddenPluginsByFileName != null && _hiddenPluginsByFileName.Count != 0)
            {
                HashSet<string> set = new HashSet<string>(_hiddenPluginsByFileName, StringComparer.InvariantCultureIgnoreCase);
                _visiblePluginsCache = _allPlugins.Where(x => x.Category != PluginCategory.NotAPlugin && !set.Contains(GetPathFileName(x.Path))).ToList();
            }
            else
            {
                _visiblePluginsCache = _allPlugins.Where(x => x.Category != PluginCategory.NotAPlugin).ToList();
            }
        }
        return _visiblePluginsCache;
    }

    // Favourites list
    public List<AudioDeviceInfo> GetFavouritePlugins()
    {
        if (_favouritesCache == null)
        {
            // Matched against visible plug-ins and presets, ignoring case, so a favourite that is
            // also hidden does not appear here.
            if (_favouritesByFileName != null && _favouritesByFileName.Count > 0)
            {
                // Make list
                HashSet<string> set = new HashSet<string>(_favouritesByFileName, StringComparer.InvariantCultureIgnoreCase);
                _favouritesCache = GetAllPlugins().Where(x => set.Contains(GetPathFileName(x.Path))).ToList();
            }
            else
            {
                _favouritesCache = new List<AudioDeviceInfo>();
            }
        }
        return _favouritesCache;
    }

    // Hidden plugins
    public List<AudioDeviceInfo> GetHiddenPlugins()
    {
        if (_hiddenPluginsCache == null)
        {
            if (_hiddenPluginsByFileName != null && _hiddenPluginsByFileName.Count > 0)
            {
                // Make list
                HashSet<string> set = new HashSet<string>(_hiddenPluginsByFileName, StringComparer.InvariantCultureIgnoreCase);
                // Built from the full list rather than the visible one, so it holds the plug-ins
                // that GetVisiblePlugins leaves out for being hidden.
                _hiddenPluginsCache = _allPlugins.Where(x => x.Category != PluginCategory.NotAPlugin && set.Contains(GetPathFileName(x.Path))).ToList();
            }
            else
            {
                _hiddenPluginsCache = new List<AudioDeviceInfo>();
            }
        }
        return _hiddenPluginsCache;
    }

    // Presets
    public List<AudioDeviceInfo> GetPresets()
    {
        if (_presetsCache == null)
        {
            if (string.IsNullOrEmpty(PresetsFolder))
            {
                _presetsCache = new List<AudioDeviceInfo>();
            }
            else
            {
                // Searches the folder and all its subfolders for .fxp, .fxb and .vst3 files, but
                // only when the cache is empty; ResetAll does not clear this cache, so files added
                // later appear only after ClearPresetCache.
                var files = FileSystemHelpers.EnumerateFilesSafe(PresetsFolder, "*.fxp", SearchOption.AllDirectories)
                                        .Concat(FileSystemHelpers.EnumerateFilesSafe(PresetsFolder, "*.fxb", SearchOption.AllDirectories))
                                        .Concat(FileSystemHelpers.EnumerateFilesSafe(PresetsFolder, "*.vst3", SearchOption.AllDirectories));

                // Create plugin info for each one
                _presetsCache = files
                    .Select(x => new AudioDeviceInfo() { Name = GetPathWithoutExtension(x), Path = x, Category = PluginCategory.PresetOrBank })
                    .ToList();

                // Sort
                _presetsCache.Sort((a, b) => string.Compare(a.Name, b.Name, true));
            }
        }

        return _presetsCache;
    }

    private static PluginCategory GetBankOrPresetCategory(string path)
    {
        // The extension test ignores case; .vstpreset and .vstsound files get Unknown, and any
        // other extension is treated as a preset or bank.
        string ext = System.IO.Path.GetExtension(path).ToLower();
        if (ext == ".vstpreset" || ext == ".vstsound")
            return PluginCategory.Unknown;

        return PluginCategory.PresetOrBank;
    }

    private static bool LooksLikeFullFilePath(string path)
    {
        try
        {
            // Strings containing '>' are rejected before the rooted check, and any exception
            // thrown by the check also counts as not a path.
            if (path.Contains('>'))
                return false;

            return Path.IsPathRooted(path);
        }
        catch
        {
            return false;
        }
    }

    // Recent file paths
    public List<AudioDeviceInfo> GetRecentPathPlugins()
    {
        if (_recentPathPluginsCache == null)
        {
            if (_recentPlugins != null)
            {
                // Only entries that look like rooted paths become items here; file-name-only
                // entries recorded by AddRecent are left to GetRecentItems.
                var ok = _recentPlugins.Where(a => LooksLikeFullFilePath(a));
                _recentPathPluginsCache = ok.Select(a => new AudioDeviceInfo()
                {
                    Name = GetPathWithoutExtension(a),
                    Path = a,
                    Category = GetBankOrPresetCategory(a)
                }).ToList();
            }
            else
            {
                _recentPathPluginsCache = new List<AudioDeviceInfo>();
            }

        }
        return _recentPathPluginsCache;
    }

    /// <summary>
    /// Setting PresetsFolder does not clear the cache, so call this after the folder or its files
    /// change.
    /// </summary>
    public void ClearPresetCache()
    {
        _presetsCache = null;
    }

    // Combined plugins/presets list
    public IEnumerable<AudioDeviceInfo> GetAllPlugins() => GetVisiblePlugins().Concat(GetPresets());

    // Recents list
    public List<AudioDeviceInfo> GetRecentItems()
    {
        if (_recentItemsCache == null)
        {
            if (_recentPlugins != null && _recentPlugins.Count > 0)
            {
                // Plug-ins and presets are keyed by file name; recent entries with no match, full
                // paths among them, become bare items named by their base file name, and the list
                // keeps the stored order, newest first.
                var ok = DictionaryExtensions.ToDictionaryKeepFirst(GetAllPlugins(), x => GetPathFileName(x.Path), x => x, null);
                _recentItemsCache = _recentPlugins.Select(x =>
                {
                    if (ok.TryGetValue(x, out var v))
                        return v;

                    return new AudioDeviceInfo() { Name = GetPathWithoutExtension(x), Path = x };

                }).ToList();

            }
            else
            {
                _recentItemsCache = new List<AudioDeviceInfo>();
            }

        }
        return _recentItemsCache;
    }

    // Effects
    public List<AudioDeviceInfo> GetEffects()
    {
        if (_effectsCache == null)
        {
            _effectsCache = GetVisiblePlugins().Where(x => x.Category == PluginCategory.Effect).ToList();
        }
        return _effectsCache;
    }

    // Instruments
    public List<AudioDeviceInfo> GetInstruments()
    {
        if (_instrumentsCache == null)
        {
            _instrumentsCache = GetVisiblePlugins().Where(x => x.Category == PluginCategory.Synth).ToList();
        }
        return _instrumentsCache;
    }

    public List<AudioDeviceInfo> GetOtherPlugins()
    {
        if (_otherPluginsCache == null)
        {
            // Every visible category other than Effect and Synth, so this list, GetEffects and
            // GetInstruments together cover the visible list.
            _otherPluginsCache = GetVisiblePlugins().Where(x => x.Category != PluginCategory.Effect && x.Category != PluginCategory.Synth && x.Category != PluginCategory.NotAPlugin).ToList();
        }
        return _otherPluginsCache;
    }

    // Reset state
    private void ResetAll(List<AudioDeviceInfo> allPlugins)
    {
        // Preset and recent path caches are kept, as they do not read the plug-in list.
        _allPlugins = allPlugins;

        // Nuke cached values
        _pluginsById = null;
        // _recentItemsCache is cleared too, because it maps recent names onto the plug-in list.
        _visiblePluginsCache = null;
        _effectsCache = null;
        _instrumentsCache = null;
        _otherPluginsCache = null;
        _favouritesCache = null;
        _hiddenPluginsCache = null;
        _recentItemsCache = null;
    }

    // Load plugins
    public void LoadPlugins(bool justFromDatabase)
    {
        // Should we scan on startup?
        if (!justFromDatabase && ScanOnStartup && ScanPlugins(true))
            return;

        // Reached when scanning is skipped or the scan returned no list; a startup scan that
        // succeeds has already installed its result, so the cache is not read then.
        ResetAll(PluginScanner.LoadCache(_host.GetBackupFilePath()));
    }

    public bool ScanPlugins(bool safe)
    {
        // The engine is stopped for the scan and started again afterwards only if it was running
        // at the start.
        bool wasRunning = _host.GetAudioEngine().IsRunning();

        if (wasRunning)
        {
            _host.Deactivate();
        }

        if (scanStarted != null)
            scanStarted();

        List<AudioDeviceInfo> newPlugins = null;
        try
        {
            // Do the scan
            newPlugins = PluginScanner.Scan(_host.GetBackupFilePath(), VstPluginPath, safe, scanFilter);
        }
        catch (Exception ex)
        {
            // The error is reported through the host instead of being thrown, and newPlugins stays
            // null, so the previous list and its caches stay in place.
            HostController.GetInstance().ErrorReported(ex.Message);
        }
        finally
        {
            if (scanFinished != null)
                scanFinished();

            if (newPlugins != null)
                ResetAll(newPlugins);

            if (wasRunning)
            {
                _host.StartAudio();
            }
        }
        // True only when the scan returned a list; LoadPlugins treats false as its cue to load the
        // saved data.
        return newPlugins != null;
    }

    // Internal helpers
    private void AddPluginToIdLookup(AudioDeviceInfo pluginInfo)
    {
        // Don't have one already?
        if (!_pluginsById.ContainsKey(pluginInfo.Id))
            _pluginsById.Add(pluginInfo.Id, new List<AudioDeviceInfo>());

        // Add to collection
        _pluginsById[pluginInfo.Id].Add(pluginInfo);
    }
}
