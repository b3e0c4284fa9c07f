/*
 * Maps file paths to random GUID tokens so that ResolveAsync can serve files by token, and caches
 * image pixel sizes keyed by path. ToGuidToken must run for a path before its file can be served,
 * because ResolveAsync only answers tokens already held in the static maps. Those maps are shared
 * by every instance and are never pruned here. A cached image size is reread whenever the file's
 * last write time changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using GuiKit;
using GuiKit.Forms;

internal sealed class MediaCache : HandlerBase, IAsyncHandler
{
    public MediaCache()
    {
    }

    /// <summary>
    /// These two maps are inverses of each other and are filled together under the lock on
    /// _pathsByToken.
    /// </summary>
    private static Dictionary<Guid, string> _pathsByToken = new Dictionary<Guid, string>();
    private static Dictionary<string, Guid> _tokensByPath = new Dictionary<string, Guid>();
    private static Dictionary<string, CachedImageInfo> _imageInfos = new Dictionary<string, CachedImageInfo>();

    public async Task ResolveAsync(WebRequestContext context)
    {
        // Requests without the expected prefix fall through unhandled, and the first character of
        // the path is dropped before the token is parsed.
        if (!context.CurrentPath.StartsWith(StringTable2.cca(-1952080644)))
            return;

        Guid token;
        if (!Guid.TryParse(context.CurrentPath.Substring(1), out token))
            return;

        string path;
        lock (_pathsByToken)
        {
            if (!_pathsByToken.TryGetValue(token, out path))
                return;
        }

        await FileResponseExtensions.SendFileAsync(context, path, true);
    }

    public static string ToGuidToken(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        Guid token;
        if (!_tokensByPath.TryGetValue(path, out token))
        {
            lock (_pathsByToken)
            {
                token = Guid.NewGuid();
                _tokensByPath.Add(path, token);
                _pathsByToken.Add(token, path);
            }
        }

        return string.Format(StringTable2.cca(-1952126847), token);
    }

    public static Size GetImageSize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return Size.Empty;

        try
        {
            DateTime lastWrite = File.GetLastWriteTimeUtc(path);
            CachedImageInfo info;
            // A missing entry or a changed write time forces the bitmap to be reopened, otherwise
            // the cached size is returned.
            if (!_imageInfos.TryGetValue(path, out info) || info.LastWriteUtc != lastWrite)
            {
                _imageInfos.Remove(path);
                info = new CachedImageInfo();
                info.LastWriteUtc = lastWrite;
                using (var bitmap = new Bitmap(path, 1d))
                {
                    info.Dimensions = bitmap.PixelSize;
                }
                _imageInfos[path] = info;
            }
            return info.Dimensions;
        }
        catch
        {
            _imageInfos.Remove(path);
            return Size.Empty;
        }
    }

    private sealed class CachedImageInfo
    {
        public Size Dimensions;
        public DateTime LastWriteUtc;
    }
}
