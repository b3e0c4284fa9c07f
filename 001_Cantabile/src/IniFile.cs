using GuiKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Keys are unique within a section and section names are unique; a repeated section or key in
/// parsed text merges into or overwrites the earlier one.
/// </summary>
internal sealed class IniFile
{
	private Dictionary<string, IniFile.IniSection> sections = new Dictionary<string, IniFile.IniSection>();

	/// <summary>
	/// Empty ini file
	/// </summary>
	public IniFile()
	{
	}

	/// <summary>
	/// Load ini file from a file
	/// </summary>
	/// <param name="path">The file to be loaded</param>
	public void LoadFile(string path)
	{
		Parse(File.ReadAllText(path));
	}

	/// <summary>
	/// Save ini file to a file
	/// </summary>
	/// <param name="path">The file to be saved</param>
	public void SaveFile(string path)
	{
		// The rendered text has one newline sequence replaced by another before writing as UTF-8.
		File.WriteAllText(path, this.ToString().Replace(StringTable2.cca(-1952101417), StringTable2.cca(-1952115469)), Encoding.UTF8);
	}

	/// <summary>
	/// Check if a section exists
	/// </summary>
	public bool HasSection(string section)
	{
		return this.sections.ContainsKey(section);
	}

	/// <summary>
	/// Render to string
	/// </summary>
	/// <returns>String representation</returns>
	public override string ToString()
	{
		StringBuilder str = new StringBuilder();

		foreach (var sect in this.sections.Values)
		{
			// Section name
			str.AppendFormat(StringTable2.cca(-1952115478), sect.GetName());

			// Entries
			foreach (var entry in sect.values)
			{
				// Line breaks inside a value are escaped so that each entry stays on one line when
				// written out.
				var value = entry.Value.Replace(StringTable2.cca(-1952115469), StringTable2.cca(-1952101417)).Replace(StringTable2.cca(-1952101417), StringTable2.cca(-1952115560));
				str.AppendFormat(StringTable2.cca(-1952115565), entry.Key, value);
			}

			str.AppendLine();
		}

		return str.ToString();
	}

	/// <summary>
	/// Get the value for a given section name and key name. If not found returns the default value.
	/// </summary>
	/// <param name="section">The name of the section to search</param>
	/// <param name="key">The name of the entry to search</param>
	/// <param name="defaultValue">The value returned when the entry is not found</param>
	/// <returns>The value of the entry or the default value if not found</returns>
	public string GetValue(string section, string key, string defaultValue)
	{
		IniFile.IniSection sect;
		string value;
		if (sections.TryGetValue(section, out sect) && sect.values.TryGetValue(key, out value))
			return value;
		else
			return defaultValue;
	}

	/// <summary>
	/// Set the value for a given section name and key name
	/// </summary>
	/// <param name="section">The name of the section</param>
	/// <param name="key">The name of the entry</param>
	/// <param name="value">The value of the entry</param>
	public void SetValue(string section, string key, string value)
	{
		IniFile.IniSection sect;
		if (!sections.TryGetValue(section, out sect))
		{
			sect = new IniFile.IniSection(section);
			this.sections.Add(section, sect);
		}

		// Adds the key or overwrites it.
		sect.values[key] = value;
	}

	/// <summary>
	/// Add text to the ini file.
	/// </summary>
	/// <param name="s">A string object containing zero or more ini sections</param>
	public void Parse(string s)
	{
		StringPointer ptr = new StringPointer(s);

		IniFile.IniSection section = null;
		string lastKey = null;

		// A zero character marks the end of the text.
		while (ptr[0] != 0)
		{
			ptr.SkipWhiteSpace();

			if (ptr[0] == '[')
			{
				ptr++;

				// Find the section name ....
				var pos = ptr.Position;
				// The name stops at ']' or end of line, so a missing ']' takes the rest of the
				// line and the result is trimmed.
				while (!ptr.EOL && ptr[0] != ']')
				{
					ptr++;
				}

				var sectionName = ptr.Extract(pos, ptr.Position).Trim();

				// Create a section object
				if (!sections.TryGetValue(sectionName, out section))
				{
					section = new IniFile.IniSection(sectionName);
					this.sections.Add(sectionName, section);
				}

				ptr.SkipToNextLine();
				// Clearing lastKey means a continuation line cannot attach to a key from before a
				// section header or blank line.
				lastKey = null;
			}
			else if (ptr.EOL)
			{
				ptr.SkipToNextLine();
				lastKey = null;
			}
			else
			{
				var pos = ptr.Position;

				// The key runs up to the first '=', so values may contain '=', but keys are not
				// trimmed.
				while (!ptr.EOL && ptr[0] != '=')
				{
					ptr++;
				}

				string key = ptr.Extract(pos, ptr.Position);

				// Value?
				if (ptr[0] == '=')
				{
					ptr++;
					pos = ptr.Position;
					ptr.SkipToEOL();

					var value = ptr.Extract(pos, ptr.Position);

					// A line starting with '=' continues the previous key's value and is joined to
					// it with a separator.
					if (string.IsNullOrEmpty(key))
					{
						if (!string.IsNullOrEmpty(lastKey) && section != null)
						{
							section.values[lastKey] = section.values[lastKey] + StringTable2.cca(-1952115469) + value;
						}
					}
					else
					{
						// Entries before any section header are ignored.
						if (section != null)
						{
							section.values[key] = value;
							lastKey = key;
						}
					}
				}

				// A line with no '=' is skipped.
				ptr.SkipToNextLine();
			}
		}
	}

	sealed class IniSection
	{
		private string name;
		public Dictionary<string, string> values = new Dictionary<string, string>();

		public IniSection(string name)
		{
			this.name = name;
		}

		public string GetName()
		{
			return name;
		}
	}
}
