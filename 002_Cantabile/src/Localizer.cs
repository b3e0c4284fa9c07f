using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// Translates interface text through the table in Strings.&lt;language&gt;.json beside the program,
/// loaded once. Text with no translation, or with no table at all, is returned unchanged.
/// </summary>
internal static class Localizer
{
    private static readonly Lazy<Dictionary<string, string>> table = new Lazy<Dictionary<string, string>>(Load);

    public static string Translate(string text)
    {
        string translation;
        if (text != null && table.Value.TryGetValue(text, out translation))
            return translation;
        return text;
    }

    /// <summary>
    /// Tries the three-letter, then the two-letter language code, the full culture name, then
    /// English. Each entry is an object whose "translation" member holds the text.
    /// </summary>
    private static Dictionary<string, string> Load()
    {
        var result = new Dictionary<string, string>();
        CultureInfo culture = CultureInfo.CurrentUICulture;
        foreach (string name in new[] { culture.ThreeLetterISOLanguageName, culture.TwoLetterISOLanguageName, culture.Name, "eng" })
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Strings." + name + ".json");
            if (!File.Exists(path))
                continue;
            try
            {
                var entries = new Dictionary<string, Dictionary<string, object>>();
                JsonStore.PopulateFile(path, entries, SerializerOptions.None);
                foreach (KeyValuePair<string, Dictionary<string, object>> entry in entries)
                {
                    object translation;
                    if (entry.Value != null && entry.Value.TryGetValue("translation", out translation) && translation is string)
                        result[entry.Key] = (string)translation;
                }
            }
            catch (Exception x)
            {
                Console.WriteLine("Failed to load string table '{0}' - {1}", path, x.Message);
            }
            break;
        }
        return result;
    }
}
