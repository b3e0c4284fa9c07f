using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace Tests;

// Issue 7: songs, racks, states, set lists and show notes, through the host and the document classes.
public class AppDocumentTests : IDisposable
{
	readonly string dir = Path.Combine(Path.GetTempPath(), "docs-" + Guid.NewGuid().ToString("N"));

	readonly List<string> errors = new List<string>();

	// The shell shows the host's error reports; here they are collected.
	public AppDocumentTests()
	{
		Directory.CreateDirectory(dir);
		AppStart.Host.ErrorReported = errors.Add;
	}

	public void Dispose()
	{
		Ui.Run(() => AppStart.Host.CloseCurrentSong());
		AppStart.Host.ErrorReported = null;
		try { Directory.Delete(dir, true); } catch (IOException) { }
	}

	[Fact]
	public void SongWithRackStatesAndNotesSurvivesSaveCloseOpen()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			string file = Path.Combine(dir, "Song.cantabileSong");
			host.NewSong();
			var song = host.GetCurrentSong();
			song.AddEmbeddedRack(new Rack());
			song.AddState("Verse", 3, null, false, false);
			song.AddState("Chorus", 4, null, true, false);
			var notes = song.GetShowNotes();
			notes.Insert2(-1, new TextNote { Text = "Intro, slow", Bold = true });
			Assert.True(host.RenameCurrentSong(file, false));
			host.CloseCurrentSong();
			Assert.Null(host.GetCurrentSong());

			// (The requested state is applied only in the states edition.)
			Assert.True(host.OpenSong(file, "Chorus"), string.Join("\n", errors));
			song = host.GetCurrentSong();
			Assert.Equal(file, song.GetFilePath());
			Assert.Equal(new[] { "Verse", "Chorus" }, song.GetStates().Select(s => s.GetName()));
			Assert.True(song.GetStates()[1].IsResetOnLoad());
			Assert.Equal(4, song.GetStates()[1].GetBankedProgramNumber());
			var note = Assert.Single(song.GetShowNotes());
			Assert.Equal("Intro, slow", note.Text);
			Assert.True(note.Bold);
			Assert.Single(song.GetObjects().OfType<RackHost2>());
		});
	}

	[Fact]
	public void SetListIsSavedReopenedVerifiedAndPrinted()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			var songs = new[] { "One", "Two", "Three" }.Select(n => Path.Combine(dir, n + ".cantabileSong")).ToArray();
			foreach (var f in songs)
			{
				host.NewSong();
				Assert.True(host.RenameCurrentSong(f, false), string.Join("\n", errors));
			}
			host.CloseCurrentSong();

			var setList = new SetListModel();
			for (int i = 0; i < songs.Length; i++)
			{
				var entry = new SongEntry();
				entry.SetSongFile(songs[i]);
				entry.SetBankedProgramNumber(i + 1);
				setList.InsertSong(-1, entry);
			}
			setList.InsertSong(1, new TitledSetting { Title = "Break" });
			string file = Path.Combine(dir, "Gig.cantabileSetList");
			setList.OpenFile(file, true);

			var reopened = new SetListModel();
			reopened.ResetFromFile(file);
			reopened.SetFilePath(file);
			Assert.Equal(new[] { songs[0], null, songs[1], songs[2] }, reopened.GetSongs().Select(x => (x as SongEntry)?.GetSongFile()));
			Assert.Equal("Break", ((TitledSetting)reopened.GetSongs()[1]).Title);
			Assert.Equal(new[] { 1, 2, 3 }, reopened.GetPlaylistItems().Select(x => x.GetBankedProgramNumber()));

			var verify = new RackExporter();
			verify.Export(reopened);
			Assert.False(verify.HasErrors());
			File.Delete(songs[2]);
			verify = new RackExporter();
			verify.Export(reopened);
			Assert.True(verify.HasErrors());
			var log = new StringWriter();
			verify.GetLog().WriteTo(log);
			Assert.Contains(songs[2], log.ToString());

			// tools.printableSetList: the shipped template, rendered over the set list.
			string template = host.FindResourceFile(Constants.DEFAULT_SETLIST_TEMPLATE_FOLDER) ?? RepoFile("001_Cantabile/Templates/SetList.html");
			var page = new StringWriter();
			new ContextStack(TokenParser.ParseFile(template), new Cantabile.ReportingShims.SetListShim(reopened)).Render(page);
			Assert.Contains("<h1>Gig</h1>", page.ToString());
			Assert.Contains("<p>3</p>", page.ToString());
		});
	}

	[Fact]
	public void LegacyBundleImportsAsASong()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			string bundle = Path.Combine(dir, "Old.bundle"), target = Path.Combine(dir, "Old.cantabileSong");
			using (var zip = ZipFile.Open(bundle, ZipArchiveMode.Create))
			using (var w = new StreamWriter(zip.CreateEntry(StringTable2.cca(-1951939339)).Open()))
				w.Write(Legacy(-1951935909) + " { a { " + Legacy(-1951939377) + " = 7; " + Legacy(-1952057801) + " = \"Verse\"; "
					+ Legacy(-1951936044) + " = 12; } b { " + Legacy(-1951939377) + " = 9; " + Legacy(-1952057801) + " = \"Chorus\"; } }");
			Assert.Equal(target, host.TryRenameSong(bundle, target) ?? string.Join("\n", errors));
			Assert.Empty(errors);
			Assert.True(host.OpenSong(target, null), string.Join("\n", errors));
			var states = host.GetCurrentSong().GetStates();
			Assert.Equal(new[] { "Verse", "Chorus" }, states.Select(x => x.GetName()));
			Assert.Equal(new long[] { 7, 9 }, states.Select(x => x.GetId()));
			Assert.Equal(12, states[0].GetBankedProgramNumber());
			// Not a bundle: reported, no file.
			File.WriteAllText(bundle, "plain text");
			Assert.Null(host.TryRenameSong(bundle, Path.Combine(dir, "Bad.cantabileSong")));
			Assert.Single(errors);
			Assert.False(File.Exists(Path.Combine(dir, "Bad.cantabileSong")));
		});
	}

	[Fact]
	public void UndoAndRedoRestoreTheRackEditorsEdits()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			var song = host.GetCurrentSong();
			var undo = song.GetUndoManager();
			var notes = song.GetShowNotes();
			int objects = song.GetObjects().Count;
			song.AddEmbeddedRack(new Rack());
			var verse = song.AddState("Verse", 1, null, false, false);
			song.UpdateStateProperties(verse, "Intro", 2, true);
			notes.Insert2(-1, new TextNote { Text = "Count in" });
			Assert.True(song.IsModifiedFlag());

			// edit.undo, four times: the note, the rename, the state, the rack.
			undo.PopScreen(song);
			Assert.Empty(notes);
			undo.PopScreen(song);
			Assert.Equal("Verse", verse.GetName());
			Assert.Equal(1, verse.GetBankedProgramNumber());
			undo.PopScreen(song);
			Assert.Empty(song.GetStates());
			undo.PopScreen(song);
			Assert.Equal(objects, song.GetObjects().Count);
			Assert.False(undo.HasTop());

			// edit.redo, four times.
			while (undo.HasForward())
				undo.GoForward(song);
			Assert.Equal(objects + 1, song.GetObjects().Count);
			Assert.Same(verse, Assert.Single(song.GetStates()));
			Assert.Equal("Intro", verse.GetName());
			Assert.Equal("Count in", Assert.Single(notes).Text);

			// A new edit drops what could be redone.
			undo.PopScreen(song);
			song.AddState("Outro", 3, null, false, false);
			Assert.False(undo.HasForward());
			Assert.Empty(notes);
		});
	}

	[Fact]
	public void ABrokenSongFileIsReportedAndLeavesAnEmptySong()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			string file = Path.Combine(dir, "Broken.cantabileSong");
			File.WriteAllText(file, "{ \"states\": [ { \"name\": ");
			Assert.False(host.OpenSong(file, null));
			Assert.Single(errors);
			Assert.NotNull(host.GetCurrentSong());
			Assert.Null(host.GetCurrentSong().GetFilePath());
		});
	}

	// A key of the legacy settings file, as the importer names it (quoted: it is not a plain word).
	static string Legacy(int id) => "\"" + StringTable2.cca(id) + "\"";

	// A file of the repository, seen from Wine (drive Z: is the Unix root).
	static string RepoFile(string path, [CallerFilePath] string source = "")
	{
		return "Z:" + Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", path)).Substring(2);
	}
}
