/*
 * Builds the list of installed plug-ins by probing files found on the VST search path and, when
 * native loading is allowed, .vst3 files under the shared data path, reusing results from the
 * previous run for files whose modification time is unchanged. During the scan a JSON array in the
 * ".last.json" file is kept open. Before each probe it receives a provisional "not a plug-in"
 * record, which is replaced by the final record once the probe returns, so a crash leaves that
 * path marked and the next incremental scan skips it. A progress callback can cancel, which yields
 * null. A finished scan saves the found plug-ins to the main cache file and returns them sorted by
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public sealed class PluginScanner
{
    /// <summary>
    /// Any failure to load is logged and turns into an empty list, so a missing or unreadable cache
    /// only means every file gets probed again.
    /// </summary>
    public static List<AudioDeviceInfo> LoadCache(string filePath)
    {
        try
        {
            return Serializer.Load<List<AudioDeviceInfo>>(filePath, SerializeOptions.None);
        }
        catch (Exception x)
        {
            DebugLog.Error("Failed to parse plugin info cache from from file: {0}", x.Message);
            return new List<AudioDeviceInfo>();
        }
    }

    /// <summary>
    /// Keyed by AudioDeviceInfo.Path. Seeded from the previous run and updated by WriteCacheEntry;
    /// when two entries share a path, the later one wins.
    /// </summary>
    private Dictionary<string, AudioDeviceInfo> _pluginInfoCache = new Dictionary<string, AudioDeviceInfo>();

    /// <summary>
    /// Raw list from the previous run. ScanShell searches it for the class entries that belong to
    /// an unchanged shell file.
    /// </summary>
    private List<AudioDeviceInfo> _cacheEntries = new List<AudioDeviceInfo>();
    /// <summary>
    /// Result list; entries of category Shell or NotAPlugin are never added to it.
    /// </summary>
    private List<AudioDeviceInfo> _pluginInfo = new List<AudioDeviceInfo>();
    private ScanProgress _progress = new ScanProgress();
    private Func<ScanProgress, bool> _cb;
    FileStream _cacheFile;
    StreamWriter _cacheWriter;
    /// <summary>
    /// Byte offset just past the last committed entry and its comma. Provisional records, the
    /// terminator and the closing ']' are always written from here.
    /// </summary>
    long _cacheEntryPos;
    PluginHost2 _host;

    public static List<AudioDeviceInfo> Scan(string cacheFile, string vstPluginPath, bool readCache, Func<ScanProgress, bool> cb)
    {
        // A fresh instance per call keeps all the scan state fields private to one scan.
        return new PluginScanner().ScanForPlugins(cacheFile, vstPluginPath, readCache, cb);
    }

    /// <summary>
    /// Returns null when the callback cancels, and throws InvalidOperationException when the
    /// ".last.json" file cannot be created.
    /// </summary>
    List<AudioDeviceInfo> ScanForPlugins(string cacheFile, string vstPluginPath, bool readCache, Func<ScanProgress, bool> cb)
    {
        // Handle null plugin path
        if (vstPluginPath == null)
            vstPluginPath = string.Empty;

        DebugLog.Error("Scanning plugins, {0}", readCache ? "incrimental" : "complete scan");

        _cb = cb;

        // Read the old cache file
        string lastPluginCacheName = Path.ChangeExtension(cacheFile, ".last.json");
        // With readCache false the dictionary stays empty, so every file misses the cache and is
        // probed.
        _cacheEntries = readCache ? LoadCache(lastPluginCacheName) : new List<AudioDeviceInfo>();

        // Build a dictionary
        foreach (var pci in _cacheEntries)
        {
            _pluginInfoCache[pci.Path] = pci;
        }

        DebugLog.Error("  read {0} entries from cache file", _pluginInfoCache.Count);

        // Create new cache
        try
        {
            // File.Create truncates the file that was just read, so from here on the old entries
            // exist only in memory.
            _cacheFile = File.Create(lastPluginCacheName);
        }
        catch (Exception x)
        {
            DebugLog.Info("  failed to create cache file at '{0}', {1}", lastPluginCacheName, x.Message);
            throw new InvalidOperationException($"Failed to create plug-in cache file at '{lastPluginCacheName}', {x.Message}");
        }

        // Scan all folders for .vst and .vst3 files
        List<FileInfo> paths = new List<FileInfo>();
        // The path list is split on ';'. Segments that are empty or name no existing folder are
        // dropped, so a null or empty path finds nothing.
        foreach (string path in vstPluginPath.Split(';').Where(x => Directory.Exists(x)))
        {
            try
            {
                var folder = new DirectoryInfo(path);
                // The EndsWith check keeps only exact extensions, because a three-letter pattern
                // such as "*.vst" can also match names ending in ".vst3".
                paths.AddRange(folder.GetFiles("*.vst", SearchOption.AllDirectories).Where(x => x.Name.EndsWith(".vst", StringComparison.InvariantCultureIgnoreCase)));
                paths.AddRange(folder.GetFiles("*.vst3", SearchOption.AllDirectories).Where(x => x.Name.EndsWith(".vst3", StringComparison.InvariantCultureIgnoreCase)));
            }
            catch (Exception x)
            {
                DebugLog.Info("  failed to scan '{0}' for plug-ins, {1}", path, x.Message);
            }
        }

        DebugLog.Error("  found {0} plugins on searchpath", paths.Count);

        // Include vst3 plugins
        var paths3 = new List<FileInfo>();
        if (NativeSession.AllowNativeLoad)
        {
            if (Directory.Exists(StoragePaths.GetSharedDataPath()))
            {
                var folder = new DirectoryInfo(StoragePaths.GetSharedDataPath());
                paths3.AddRange(folder.GetFiles("*.vst3", SearchOption.AllDirectories).Where(x => x.Name.EndsWith(".vst3", StringComparison.InvariantCultureIgnoreCase)));
            }

            DebugLog.Error("  found {0} plugins in vst3 path", paths3.Count);
        }

        // Initialize progress
        _progress.TotalFiles = paths.Count + paths3.Count;
        // Starting at -1 means the first increment in either scan loop gives 0. The index then
        // runs on from the search-path files into the shell files, up to TotalFiles-1.
        _progress.FileIndex = -1;

        // Create a stream writer and write the header
        _cacheWriter = new StreamWriter(_cacheFile, Encoding.UTF8);
        _cacheWriter.WriteLine("[");

        // Start with the cache file entries
        EnumerableExtensions2.ForEach(_pluginInfoCache, WriteCachedEntry);

        // Flush and remember where the terminator was written
        _cacheWriter.Flush();
        // The terminator object written next keeps the array well formed after the trailing comma
        // until the first new entry overwrites it from this offset.
        _cacheEntryPos = _cacheFile.Position;

        // Write terminator entry
        _cacheWriter.Write(
@"{
  ""path"": """",
  ""category"": -4,
  ""name"": null,
  ""id"": null
}
]");
        _cacheWriter.Flush();

        // Disposing the writer and the stream on every exit, including a cancel, releases the file
        // handle.
        using (_cacheFile)
        using (_cacheWriter)
        {
            if (!ScanPlugins_DotNet(paths))
                return null;

            if (!ScanPlugins_Shell(paths3))
                return null;

            // Done, close the cache file
            _cacheWriter.Flush();
            _cacheFile.Flush();
            // SetLength cuts off any bytes of an earlier, longer tail that still lie past the
            // final ']'.
            _cacheFile.SetLength(_cacheFile.Position);
        }

        // Write out current cache
        DebugLog.Error("  writing cache file");
        // Only entries in _pluginInfo are saved here. Shell and not-a-plug-in records live only in
        // the ".last.json" file, which is the one the next incremental scan reads.
        Serializer.Save(cacheFile, _pluginInfo, SerializeOptions.None, null);

        // Done
        DebugLog.Error("  done");
        System.GC.Collect();

        // Sort plugin info
        _pluginInfo.Sort((x, y) => string.Compare(x.Name, y.Name, true));

        // Finished!
        return _pluginInfo;
    }


    bool ScanPlugins_DotNet(IEnumerable<FileInfo> paths)
    {
        DebugLog.Error("  scanning {0} plugins", paths.Count());

        // A single PluginHost2 probes every file in the list and is disposed when the loop ends or
        // is cancelled.
        using (_host = new PluginHost2())
        {
            foreach (var path in paths)
            {
                _progress.FileIndex++;

                if (!ScanCommon(path))
                {
                    DebugLog.Error("  scan cancelled");
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Copies one previous-run entry unchanged. The comma lets the next element follow it directly.
    /// </summary>
    void WriteCachedEntry(KeyValuePair<string, AudioDeviceInfo> entry)
    {
        _cacheWriter.Write(Serializer.Serialize(entry.Value, SerializeOptions.None));
        _cacheWriter.WriteLine(",");
    }

    /// <summary>
    /// Provisional write: the record goes at _cacheEntryPos without advancing it, followed by ']'.
    /// The matching CommitCacheEntry then overwrites it in place.
    /// </summary>
    void WriteCacheEntry(AudioDeviceInfo pi)
    {
        // Remember the plugin info in our dictionary
        _pluginInfoCache[pi.Path] = pi;

        // Write the cache entry
        _cacheFile.Seek(_cacheEntryPos, SeekOrigin.Begin);
        _cacheWriter.Write(Serializer.Serialize(pi, SerializeOptions.None));
        _cacheWriter.WriteLine(",");
        _cacheWriter.WriteLine("]");
        _cacheWriter.Flush();
        _cacheFile.Flush();
    }

    /// <summary>
    /// Commits the record at the current tail and advances _cacheEntryPos past its comma, so later
    /// writes cannot overwrite it. A fresh ']' then closes the array again.
    /// </summary>
    void CommitCacheEntry(AudioDeviceInfo pi)
    {
        if (pi.Category != PluginCategory.Shell && pi.Category != PluginCategory.NotAPlugin)
        {
            _pluginInfo.Add(pi);
        }

        // Write the cache entry and move past it
        _cacheFile.Seek(_cacheEntryPos, SeekOrigin.Begin);
        _cacheWriter.Write(Serializer.Serialize(pi, SerializeOptions.None));
        _cacheWriter.WriteLine(",");
        _cacheWriter.Flush();
        _cacheEntryPos = _cacheFile.Position;

        _cacheWriter.WriteLine("]");
        _cacheWriter.Flush();
        _cacheFile.Flush();
    }

    private bool ScanPlugins_Shell(IEnumerable<FileInfo> paths)
    {

        DebugLog.Error("  scanning {0} plugins", paths.Count());
        foreach (var path in paths)
        {
            _progress.FileIndex++;

            DebugLog.Error("  scanning plug-in {0}, '{1}'", _progress.FileIndex+1, path.FullName);

            if (!ScanShell(path))
            {
                DebugLog.Error("  scan cancelled");
                return false;
            }
        }

        return true;
    }


    /// <summary>
    /// Sub-plugins reuse the parent file under the key "fullpath##subPluginPath" and share that
    /// file's modification time. Returns false only when the callback cancels, either here or in a
    /// nested sub-plugin call.
    /// </summary>
    bool ScanCommon(FileInfo file, string subPluginPath = null, string subItemName = null)
    {
        string thePath = file.FullName;
        if (subPluginPath != null)
        {
            thePath += $"##{subPluginPath}";
        }

        AudioDeviceInfo existingCacheEntry;
        if (_pluginInfoCache.TryGetValue(thePath, out existingCacheEntry))
        {
            // A cached entry counts as current when the times differ by under 3 seconds: cached
            // 10:00:00 against a file time of 10:00:02 is a hit, 10:00:04 is not. Shell entries
            // always miss. A hit writes nothing, because the entry was already copied into the new
            // file at the start.
            if (Math.Abs(file.LastWriteTimeUtc.Subtract(existingCacheEntry.modifiedTime).TotalSeconds) < 3 && existingCacheEntry.Category != PluginCategory.Shell)
            {
                if (existingCacheEntry.Category != PluginCategory.NotAPlugin)
                    _pluginInfo.Add(existingCacheEntry);
                return true;
            }
        }

        // Callback
        if (_cb != null)
        {
            if (subItemName != null)
            {
                _progress.CurrentPath = $"{NativeSession.GetPathPart(thePath)} ({subItemName})";
            }
            else
            {
                _progress.CurrentPath = thePath;
            }

            // A false return from the callback stops the whole scan before this file is touched.
            if (!_cb(_progress))
                return false;
        }

        // Never seen before, scan it
        var pi = new AudioDeviceInfo();
        pi.Path = thePath;
        pi.Category = PluginCategory.NotAPlugin;

        pi.modifiedTime = file.LastWriteTimeUtc;

        // Write out to the cache the fact that it isn't a plug-in so we don't try to scan again next time
        WriteCacheEntry(pi);

        Dictionary<string, string> subPlugins = null;
        try
        {
            DebugLog.Write(LogLevel.Verbose, "  nothing found in cache, performing full scan", thePath);

            // Scan for plugin
            ScanResult info = _host.Run(thePath);
            // If Run throws, Name stays unset. If Run returns no EffectName, the entry keeps the
            // NotAPlugin category.
            pi.Name = subItemName ?? System.IO.Path.GetFileNameWithoutExtension(file.FullName);
            if (info.EffectName != null)
            {
                // Populate from info
                pi.Category = info.GetCategory();
                pi.Product = info.Product;
                pi.Vendor = info.Vendor;
                pi.Id = info.Id;
                pi.Technology = "VST2" + (info.IsVst3Plugin ? "/VST3" : string.Empty);
                pi.InputChannelCount = info.NumInputChannels;
                pi.OutputChannelCount = info.NumOutputChannels;
                pi.WantsMidi = info.WantsMidi;
                pi.SendsMidi = info.SendsMidi;
                pi.SupportsDoublePrecision = info.SupportsDoublePrecision;
                pi.Platform = info.Architecture;
                subPlugins = info.SubPlugins;
            }
        }
        catch (Exception x) 
        {
            // A failed probe is logged and its entry is committed as NotAPlugin, so the scan goes
            // on with the next file.
            DebugLog.Info("  failed to scan plugin, {0}", x.Message);
        }

        // Write out to the cache
        CommitCacheEntry(pi);

        // Scan any sub-plugins
        if (subPlugins != null)
        {
            // Sub-plugins are scanned only after the parent entry is committed. Each dictionary
            // key becomes the part after "##" and each value becomes the display name.
            _progress.SubCount = subPlugins.Count;
            int index = 0;
            foreach (var sub in subPlugins)
            {
                _progress.SubIndex = index++;
                if (!ScanCommon(file, sub.Key, sub.Value))
                    return false;
            }
            _progress.SubCount = 0;
            _progress.SubIndex = 0;
        }

        return true;
    }

    /// <summary>
    /// Handles files whose classes are enumerated through NativeSession rather than probed with
    /// PluginHost2. After the callback check it always returns true, even when enumeration fails.
    /// </summary>
    bool ScanShell(FileInfo file)
    {
        AudioDeviceInfo existingCacheEntry;
        if (_pluginInfoCache.TryGetValue(file.FullName, out existingCacheEntry))
        {
            if (Math.Abs(file.LastWriteTimeUtc.Subtract(existingCacheEntry.modifiedTime).TotalSeconds) < 3)
            {
                // On a hit, previous-run entries whose NativeSession.GetPathPart value equals this
                // file's full name are reused, leaving out the Shell record itself.
                _pluginInfo.AddRange(_cacheEntries.Where(x => NativeSession.GetPathPart(x.Path) == file.FullName && x.Category != PluginCategory.Shell));
                return true;
            }
        }

        // Callback
        if (_cb != null)
        {
            _progress.CurrentPath = file.FullName;
            if (!_cb(_progress))
                return false;
        }

        var pi = new AudioDeviceInfo();
        pi.Path = file.FullName;
        pi.Category = PluginCategory.NotAPlugin;
        pi.modifiedTime = file.LastWriteTimeUtc;

        // Write out to the cache the fact that it isn't a plug-in so we don't try to scan again next time
        WriteCacheEntry(pi);

        try
        {
            // Collect the plug-in classes held in the file
            NativeSession.ApplyProfile(file.FullName, new PluginClassCollector(descriptor => AddPluginClass(file, descriptor)));
            // The Shell category is set only when ApplyProfile returns without throwing; otherwise
            // the file stays NotAPlugin. The class entries are committed during the call, before
            // this file's own record.
            pi.Category = PluginCategory.Shell;
        }
        catch (Exception x)
        {
            DebugLog.Info("  failed to scan plugin, {0}", x.Message);
        }

        // Write out to the cache
        CommitCacheEntry(pi);

        return true;
    }

    void AddPluginClass(FileInfo file, PluginDescriptor descriptor)
    {
        // The first match in the order below decides the category. When nothing matches it stays
        // Unknown, and two different strings both map to Generator.
        string[] categories = descriptor.Categories.Split('|');
        PluginCategory category = PluginCategory.Unknown;
        if (categories.Contains(StringTable2.Get(-1952139060)))
        {
            category = PluginCategory.SurroundFx;
        }
        else if (categories.Contains(StringTable2.Get(-1952139011)))
        {
            category = PluginCategory.Mastering;
        }
        else if (categories.Contains(StringTable2.Get(-1952139027)))
        {
            category = PluginCategory.Generator;
        }
        else if (categories.Contains(StringTable2.Get(-1952139107)))
        {
            category = PluginCategory.Generator;
        }
        else if (categories.Contains(StringTable2.Get(-1952139121)))
        {
            category = PluginCategory.Effect;
        }
        else if (categories.Contains(StringTable2.Get(-1952139130)))
        {
            category = PluginCategory.Synth;
        }
        else if (categories.Contains(StringTable2.Get(-1952139087)))
        {
            category = PluginCategory.Analysis;
        }
        else if (categories.Contains(StringTable2.Get(-1952139098)))
        {
            category = PluginCategory.Spacializer;
        }

        var pi = new AudioDeviceInfo();
        // The class path combines the file name, a separator and the class ID. ScanShell's
        // cache-hit branch depends on this to find the class entries of an unchanged file.
        pi.Path = string.Concat(file.FullName, StringTable2.Get(-1952072416), descriptor.ClassId.ToString());
        pi.Id = descriptor.ClassId.ToString();
        pi.Name = descriptor.Name;
        pi.Vendor = descriptor.Vendor;
        pi.modifiedTime = file.LastWriteTimeUtc;
        // Caps holds one fixed leading item followed by every category from the descriptor, joined
        // with a separator.
        pi.Caps = string.Join(StringTable2.Get(-1952068761), Enumerable.Repeat(StringTable2.Get(-1952146039), 1).Concat(categories));
        pi.Category = category;

        // Committed without a provisional write and without updating _pluginInfoCache.
        CommitCacheEntry(pi);
    }

    /// <summary>
    /// Path and Id are taken from the session's GetErrorText and GetWarningText as they stand.
    /// Category, Vendor and Product are filled only when the result code is 0.
    /// </summary>
    public static AudioDeviceInfo CreateFromInfo(NativeSession session)
    {
        AudioDeviceInfo pi = new AudioDeviceInfo();
        pi.Path = session.GetErrorText();
        pi.Id = session.GetWarningText();
        pi.Name = System.IO.Path.GetFileNameWithoutExtension(NativeSession.GetPathPart(pi.Path));

        if (session.GetResultCode() == 0)
        {
            Descriptor descriptor = session.FetchDescriptor();
            pi.Category = descriptor.Category;
            pi.Vendor = descriptor.Vendor;
            pi.Product = descriptor.Product;
        }

        return pi;
    }

    /// <summary>
    /// The same instance is passed to every callback call and changed between calls, so its values
    /// hold only for the duration of one call. SubIndex and SubCount are non-zero only while
    /// sub-plugins are being scanned.
    /// </summary>
    public sealed class ScanProgress
    {
        public int FileIndex;
        public int TotalFiles;
        public string CurrentPath;
        public int SubIndex;
        public int SubCount;
    }
}
