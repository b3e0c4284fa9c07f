using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Keeps a song's related files (same folder and base name, other extensions) with the song when
/// it is renamed, moved or saved under a new name.
/// </summary>
public static class SongFileLinker
{
    static List<KeyValuePair<string, string>> RelatedPairs(string from, string to, string[] extensions)
    {
        return extensions.Select(e => new KeyValuePair<string, string>(Path.ChangeExtension(from, e), Path.ChangeExtension(to, e)))
            .Where(p => File.Exists(p.Key) && !string.Equals(p.Key, p.Value, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Moves the song file and its related files; refuses (false) if any target already exists.
    /// </summary>
    public static bool RenameOrMove(string from, string to, string[] extensions)
    {
        try
        {
            var pairs = RelatedPairs(from, to, extensions);
            pairs.Insert(0, new KeyValuePair<string, string>(from, to));
            var clash = pairs.FirstOrDefault(p => File.Exists(p.Value) && !string.Equals(p.Key, p.Value, StringComparison.OrdinalIgnoreCase));
            if (clash.Value != null)
                throw new IOException(clash.Value);
            foreach (var p in pairs)
                File.Move(p.Key, p.Value);
            return true;
        }
        catch (Exception x)
        {
            GuiKit.MessageBox.Error(x.Message);
            return false;
        }
    }

    /// <summary>
    /// Copies the related files of a song to the base name of its new file (Save As); the song
    /// file itself is written by the caller.
    /// </summary>
    public static bool CopyRelatedFiles(string from, string to, string[] extensions)
    {
        if (string.IsNullOrEmpty(from))
            return true;
        try
        {
            foreach (var p in RelatedPairs(from, to, extensions))
                File.Copy(p.Key, p.Value, true);
            return true;
        }
        catch (Exception x)
        {
            GuiKit.MessageBox.Error(x.Message);
            return false;
        }
    }
}
