/*
 * Read-only file source over a zip archive that is opened at construction. Entry names have '/'
 * replaced by the platform separator and are looked up case-insensitively. The directory set holds
 * the root separator and every ancestor folder, each with leading and trailing separators. Every
 * query locks on the archive object.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;

internal sealed class ZipArchiveFileSource : FileSourceBase
{
    private string _archiveName;
    private System.IO.Compression.ZipArchive _archive;
    private HashSet<string> _directories = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, ZipArchiveEntry> _files = new Dictionary<string, ZipArchiveEntry>(System.StringComparer.OrdinalIgnoreCase);

    public ZipArchiveFileSource(string archiveName)
    {
        _archiveName = archiveName;
        _archive = ZipFile.OpenRead(archiveName);

        // Build a directories collection
        _directories.Add(Path.DirectorySeparatorChar.ToString());
        foreach (var f in _archive.Entries)
        {
            var name = f.FullName.Replace('/', Path.DirectorySeparatorChar);
            // Dictionary.Add throws when two entry names match ignoring case, so such an archive
            // fails in the constructor; file keys have no leading separator, unlike directory
            // keys.
            _files.Add(name, f);

            var parts = name.Split(Path.DirectorySeparatorChar);
            if (parts.Length > 1)
            {
                string dir = Path.DirectorySeparatorChar.ToString();
                // Example with separator \: entry a/b/c.txt adds \a\ and \a\b\, and the last part,
                // the file name, is skipped.
                for (int i = 0; i < parts.Length-1; i++)
                {
                    dir = Path.Combine(dir, parts[i]);
                    _directories.Add(dir + Path.DirectorySeparatorChar);
                }
            }
        }
    }

    private ZipArchiveEntry GetFile(string path)
    {
        ZipArchiveEntry file;
        if (_files.TryGetValue(path, out file))
            return file;
        else
            return null;
    }


    public DateTime GetFileLastWriteTime(string path)
    {
        lock (_archive)
        {
            ZipArchiveEntry file = GetFile(path);
            return file.LastWriteTime.DateTime;
        }
    }

    public bool DirectoryExists(string path)
    {
        lock (_archive)
        {
            string sep = Path.DirectorySeparatorChar.ToString();
            // Adds a missing leading or trailing separator, so a, \a and a\ all match the stored
            // \a\.
            if (!path.StartsWith(sep))
                path = sep + path;
            if (!path.EndsWith(sep))
                path = path + sep;
            return _directories.Contains(path);
        }
    }

    public bool FileExists(string path)
    {
        lock (_archive)
        {
            ZipArchiveEntry file = GetFile(path);
            return file != null;
        }
    }

    public Stream OpenFileStream(string path)
    {
        lock (_archive)
        {
            var file = GetFile(path);
            if (file != null)
            {
                // The whole entry is copied into memory while the lock is held, and the returned
                // stream starts at position 0.
                MemoryStream ms = new MemoryStream((int)file.Length);
                using (var src = file.Open())
                {
                    src.CopyTo(ms);
                }
                ms.Position = 0;
                return ms;
            }

            return null;
        }
    }
}
