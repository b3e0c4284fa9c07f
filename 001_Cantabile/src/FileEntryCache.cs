/*
 * Returns the scene names stored in a song file and caches them per path in one shared, lazily
 * created instance. A lookup returns an empty sequence for an empty or missing path. If the path
 * is the song open in the host, the names come from that live song and the cache is not used.
 * Otherwise a cached list is reused while its write time is within three seconds of the file's. A
 * stale or absent entry is rebuilt by loading the file into a new SongProject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal sealed class FileEntryCache
{
    private static FileEntryCache instance;
    /// <summary>
    /// Keyed by the exact path string, so two spellings of the same file get separate entries.
    /// </summary>
    private Dictionary<string, CacheEntry> entries = new Dictionary<string, CacheEntry>();

    private FileEntryCache()
    {
    }

    public IEnumerable<string> GetKnownPaths()
    {
        return this.entries.Keys;
    }

    public IEnumerable<string> GetItemNamesFromFile(string path)
    {
        CacheEntry entry;
        if (string.IsNullOrEmpty(path))
        {
            return Enumerable.Empty<string>();
        }
        FileInfo info = new FileInfo(path);
        if (!info.Exists)
        {
            return Enumerable.Empty<string>();
        }
        if ((HostController.GetInstance().GetCurrentSong() != null) && (path == HostController.GetInstance().GetCurrentSong().GetFilePath()))
        {
            return Enumerable.Select<Scene, string>(HostController.GetInstance().GetCurrentSong().GetStates(), scene => scene.GetName());
        }
        if (this.entries.TryGetValue(path, out entry))
        {
            // The gap is compared in either direction: a gap of 2 s reuses the names, a gap of 4 s
            // drops the entry and reloads the file.
            if (entry.LastWrite.Subtract(info.LastWriteTimeUtc).Duration() <= TimeSpan.FromSeconds(3.0))
            {
                return entry.Names;
            }
            this.entries.Remove(path);
        }
        entry = new CacheEntry();
        entry.Path = path;
        entry.LastWrite = info.LastWriteTimeUtc;
        // If loading throws, the entry is still stored with Names unset, so this path returns null
        // until the file's write time moves.
        try
        {
            SongProject project = new SongProject();
            project.RenameRack(path);
            entry.Names = Enumerable.Select<Scene, string>(project.GetStates(), scene => scene.GetName()).ToList<string>();
        }
        catch
        {
        }
        this.entries.Add(path, entry);
        return entry.Names;
    }

    /// <summary>
    /// Creates the shared instance on the first call and returns that same instance afterwards.
    /// </summary>
    public static FileEntryCache GetInstance()
    {
        if (instance == null)
        {
            instance = new FileEntryCache();
        }
        return instance;
    }

    private sealed class CacheEntry
    {
        public string Path;
        public DateTime LastWrite;
        public List<string> Names;
    }
}
