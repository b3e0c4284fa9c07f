/*
 * Maps a file path's extension to a MIME type through a fixed, case-insensitive table, with a
 * generic binary type for anything else.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// MIME type of a served file, from its extension.
/// </summary>
internal static class MimeResolver
{
    /// <summary>
    /// The keys include the leading dot, matching what Path.GetExtension returns, and compare
    /// case-insensitively, so ".PNG" finds "image/png".
    /// </summary>
    static readonly Dictionary<string, string> s_types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { ".html", "text/html" }, { ".htm", "text/html" }, { ".css", "text/css" }, { ".js", "application/javascript" },
        { ".mjs", "application/javascript" }, { ".json", "application/json" }, { ".map", "application/json" },
        { ".txt", "text/plain" }, { ".xml", "text/xml" }, { ".svg", "image/svg+xml" }, { ".png", "image/png" },
        { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" }, { ".bmp", "image/bmp" },
        { ".ico", "image/x-icon" }, { ".webp", "image/webp" }, { ".woff", "font/woff" }, { ".woff2", "font/woff2" },
        { ".ttf", "font/ttf" }, { ".otf", "font/otf" }, { ".wav", "audio/wav" }, { ".mp3", "audio/mpeg" },
        { ".ogg", "audio/ogg" }, { ".flac", "audio/flac" }, { ".mid", "audio/midi" }, { ".midi", "audio/midi" },
        { ".mp4", "video/mp4" }, { ".webm", "video/webm" }, { ".pdf", "application/pdf" }, { ".zip", "application/zip" },
    };

    public static string GetMimeType(string path)
    {
        string type;
        // A null path is treated as empty. Only the last extension counts: "song.MP3" gives
        // "audio/mpeg", while "a.tar.gz", "README" and null all fall back to
        // "application/octet-stream".
        return s_types.TryGetValue(Path.GetExtension(path ?? string.Empty), out type) ? type : "application/octet-stream";
    }
}
