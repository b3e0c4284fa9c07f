/*
 * Converts a set-list settings file into a set list of song files. The constructor parses the
 * source file into a list of ImportEntry records. Import then builds a song for each entry that
 * has a file path, and a titled setting for each entry that has none. When the Racks feature is
 * present, each bundle is imported into a rack file in a subfolder, and the song gets a RackHost2
 * that refers to that rack file. Otherwise the bundle is imported straight into the song file.
 * Existing song and rack files are kept unless overwrite is set.
 */
using System;
using System.Collections.Generic;
using System.IO;

internal sealed class SetlistImporter
{
	string _fileName;
	List<ImportEntry> _entries;

	public SetlistImporter(string fileName)
	{
		_fileName = fileName;
		var parser = new SettingsParser(File.ReadAllText(fileName));
		_entries = new List<ImportEntry>();
		// Numbered children are enumerated from 1, and the parent section is created if it is
		// missing.
		foreach (SettingsNode node in parser.Root().GetOrAddChild(StringTable2.GetString(-1951933527), true).EnumerateNumberedChildren(StringTable2.GetString(-1951934369), 1))
		{
			var entry = new ImportEntry()
			{
				Enabled = node.GetValue<bool>(StringTable2.GetString(-1952088050), false),
				Title = node.GetValue<string>(StringTable2.GetString(-1952057801), null),
				FilePath = node.GetValue<string>(StringTable2.GetString(-1951934388), null),
				Index = node.GetValue<int>(StringTable2.GetString(-1952094141), 0),
				RackState = node.GetValue<string>(StringTable2.GetString(-1951934338), null),
			};
			// A path from the node is combined with the location of the set-list file; it replaces
			// FilePath only if that file exists, and otherwise the stored value is kept.
			if (!string.IsNullOrEmpty(entry.FilePath))
			{
				var fullPath = PathHelpers.CombineWithFile(fileName, node.GetValue<string>(StringTable2.GetString(-1951934359), null));
				if (File.Exists(fullPath))
					entry.FilePath = fullPath;
			}
			_entries.Add(entry);
		}
	}

	/// <summary>
	/// Any exception while opening a bundle gives null, so one unreadable bundle skips only its own
	/// import.
	/// </summary>
	RackBundleImporter LoadBundle(string path)
	{
		try
		{
			return new RackBundleImporter(path);
		}
		catch
		{
			return null;
		}
	}

	public void Import(string fileName, bool overwrite)
	{
		var setList = new SetListModel();
		string folder = Path.GetDirectoryName(fileName);
		string racksFolder = Path.Combine(folder, StringTable2.GetString(-1952067404));
		if (AppInfo.HasEdition(FeatureFlag.Racks) && !Directory.Exists(racksFolder))
			Directory.CreateDirectory(racksFolder);

		foreach (var entry in _entries)
		{
			if (string.IsNullOrEmpty(entry.FilePath))
			{
				var setting = new TitledSetting();
				setting.Title = entry.Title;
				setList.GetSongs().Add(setting);
			}
			else
			{
				var song = new SongEntry();
				// Song files go next to the target file, named from the sanitized title.
				song.SetSongFile(Path.Combine(folder, FileSystemHelpers.SanitizeFileName(entry.Title) + StringTable2.GetString(-1952135919)));
				song.SetBankedProgramNumber(entry.Index);
				// Without overwrite, an existing song file is left as is, but the song is still
				// added to the list.
				if (overwrite || !File.Exists(song.GetSongFile()))
				{
					if (AppInfo.HasEdition(FeatureFlag.Racks))
					{
						string rackFile = Path.Combine(racksFolder, Path.GetFileNameWithoutExtension(entry.FilePath) + StringTable2.GetString(-1952094021));
						// An existing rack file is kept without overwrite, but a new song project
						// that refers to it is still written.
						if (overwrite || !File.Exists(rackFile))
						{
							var bundle = LoadBundle(entry.FilePath);
							if (bundle != null)
								bundle.Import(rackFile);
						}
						var project = new SongProject();
						var host = new RackHost2();
						host.RackFile = rackFile;
						host.SetName(Path.GetFileNameWithoutExtension(rackFile));
						// Rack state is applied only when the entry supplied some.
						if (!string.IsNullOrEmpty(entry.RackState))
							host.RackState = entry.RackState;
						project.GetObjects().Add(host);
						project.SaveAs(song.GetSongFile(), true);
					}
					else
					{
						var bundle = LoadBundle(entry.FilePath);
						if (bundle != null)
							bundle.Import(song.GetSongFile());
					}
				}
				setList.GetSongs().Add(song);
			}
		}

		// The set list is given the target file name only after every entry has been added.
		setList.OpenFile(fileName, true);
	}

	sealed class ImportEntry
	{
		public bool Enabled;
		public string Title;
		public string FilePath;
		public int Index;
		public string RackState;
	}
}
