/*
 * Translates string keys through a JSON string table chosen from the current UI culture.
 * FindTranslationFile probes the application folder for a matching file. Localize loads the table
 * on its first call and caches it for all later calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Cantabile;
using System;
using System.Globalization;

static class Localizer
{
	static Dictionary<string, TranslationEntry> _lang;
	
	public static string FindTranslationFile()
	{
		var appPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

		// Language code?
		var ci = CultureInfo.CurrentUICulture;

		// Try 3 letter ??? code
		var stringsPath = Path.Combine(appPath, string.Format("Strings.{0}.json", ci.ThreeLetterISOLanguageName));
		// Example: for culture en-AU, the files tried in turn are Strings.eng.json,
		// Strings.en.json, Strings.en-AU.json, and finally Strings.eng.json again.
		if (File.Exists(stringsPath))
            return stringsPath;
		
		// Try 2 letter ??? code
		stringsPath = Path.Combine(appPath, string.Format("Strings.{0}.json", ci.TwoLetterISOLanguageName));
		if (File.Exists(stringsPath))
            return stringsPath;
        
		// Try full culture name eg: en-AU
		stringsPath = Path.Combine(appPath, string.Format("Strings.{0}.json", ci.Name));
		if (File.Exists(stringsPath))
            return stringsPath;
        
		// Try English
		stringsPath = Path.Combine(appPath, "Strings.eng.json");
		if (File.Exists(stringsPath))
            return stringsPath;
        
		// No main english file?!?!
		return null;
    }
	
	/// <summary>
	/// Extension method, so keys are written as key.Localize(). A key missing from the table is
	/// returned unchanged.
	/// </summary>
	public static string Localize(this string value)
	{
		if (_lang == null)
		{
			var path = FindTranslationFile();
			try
			{
				if (path != null)
					_lang = Serializer.ReadFile<Dictionary<string, TranslationEntry>>(path, SerializeOptions.None);
			}
			catch (Exception x)
			{
				// Read and parse errors are logged to the console rather than thrown.
				Console.WriteLine("Failed to load/parse string table '{0}' - {1}", path, x.Message);
			}
		}

		// A missing or unreadable file leaves an empty table. Loading is then never retried, and
		// every key is returned as given.
		if (_lang == null)
			_lang = new Dictionary<string, TranslationEntry>();

		TranslationEntry lang;
		if (!_lang.TryGetValue(value, out lang))
			return value;

		return lang.Translation;
	}
}
