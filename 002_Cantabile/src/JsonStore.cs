using System.IO;
using PetaJson;

/// <summary>
/// Reads and writes objects as JSON files.
/// </summary>
internal static class JsonStore
{
    /// <summary>
    /// Fills target from the JSON file at path; keys with no matching member are skipped.
    /// </summary>
    public static void PopulateFile(string path, object target, SerializerOptions options)
    {
        using (StreamReader stream = new StreamReader(path))
        {
            JsonTextReader reader = new JsonTextReader(stream, options);
            reader.ParseInto(target);
            if (reader.CurrentToken != Token.EOF)
                throw new InvalidDataException("Unexpected data after the JSON value");
        }
    }

    /// <summary>
    /// Writes value as JSON to path. The text goes to a new file first, which then replaces path,
    /// so a failed write leaves the old file; the old file is kept as backupFile unless that is null.
    /// </summary>
    public static void WriteFileSafely(string path, object value, SerializerOptions options, string backupFile)
    {
        string newFile = path + ".write_new";
        try
        {
            using (StreamWriter stream = new StreamWriter(newFile))
            {
                new JsonTextWriter(stream, options).WriteValue(value);
            }
            if (File.Exists(path))
                File.Replace(newFile, path, backupFile);
            else
                File.Move(newFile, path);
        }
        catch
        {
            try
            {
                File.Delete(newFile);
            }
            catch
            {
            }
            throw;
        }
    }
}
