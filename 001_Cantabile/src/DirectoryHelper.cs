/*
 * Returns the given path after trying to create the directory if it is missing; creation errors
 * are swallowed, and null or empty input returns null.
 */
using System.IO;

static class DirectoryHelper
{
    public static string EnsureDirectory(string path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        if (!Directory.Exists(path))
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch { }
        }

        return path;
    }
}
