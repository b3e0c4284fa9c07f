using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Xunit;

namespace Tests;

// Songs, racks, states, set lists and show notes, through the host and the document classes.
public class AppDocumentTests : IDisposable
{
	readonly string dir = Path.Combine(Path.GetTempPath(), "docs-" + Guid.NewGuid().ToString("N"));

	readonly List<string> errors = new List<string>();
	readonly Action<string> shown;

	// The shell shows the host's error reports; here they are collected.
	public AppDocumentTests()
	{
		Directory.CreateDirectory(dir);
		Ui.Run(() => AppStart.Shell());
		shown = AppStart.Host.ErrorReported;
		AppStart.Host.ErrorReported = errors.Add;
	}

	public void Dispose()
	{
		Ui.Run(() => { AppStart.Host.CloseCurrentSong(); AppStart.Host.CloseSetList(); });
		AppStart.Host.ErrorReported = shown;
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

			// A song that reads but has no input or output block is refused as well, and not kept loaded.
			string empty = Path.Combine(dir, "NoPorts.cantabileSong");
			File.WriteAllText(empty, "{ \"objects\": [] }");
			Assert.False(host.OpenSong(empty, null));
			Assert.Equal(2, errors.Count);
			Assert.Null(host.GetDocumentStore().GetItem<SongProject>(empty));
		});
	}

	// A key of the legacy settings file, as the importer names it (quoted: it is not a plain word).
	static string Legacy(int id) => "\"" + StringTable2.cca(id) + "\"";

	// A file of the repository, seen from Wine (drive Z: is the Unix root).
	static string RepoFile(string path, [CallerFilePath] string source = "")
	{
		return "Z:" + Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", path)).Substring(2);
	}

	const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
	const int IDOK = 1, IDCANCEL = 2, IDYES = 6;

	static object Call(object target, string method, params object[] args) => target.GetType().GetMethod(method, Private | BindingFlags.Public).Invoke(target, args);

	static object Field(object target, string name) => target.GetType().GetField(name, Private).GetValue(target);

	static bool Execute(object panel, string command) => ((GuiKit.IProvideCommandTarget)panel).GetCommandTarget(command).ExecuteCommand(command, null);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern bool SetDlgItemTextW(IntPtr dialog, int id, string text);

	/// <summary>
	/// Runs act while a timer answers the modal windows it opens: a native box (message box or file
	/// picker, class #32770) gets `button`, after `file` is typed into a picker's name field; one of
	/// our dialogs goes to `dialog`. After 10 s what is still open is cancelled, so a failure cannot hang.
	/// </summary>
	static void Answering(Action act, int button, string file = null, Action<GuiKit.Dialog> dialog = null)
	{
		int ticks = 0;
		var timer = new GuiKit.Timer(0.1, t =>
		{
			var active = GuiKit.WinInterop.Win32.GetActiveWindow();
			bool late = ++ticks > 100;
			if (active != IntPtr.Zero && GuiKit.WinInterop.Win32.GetClassName(active) == "#32770")
			{
				if (file != null)
				{
					SetDlgItemTextW(active, 0x480, file);
					SetDlgItemTextW(active, 0x47C, file);
				}
				GuiKit.WinInterop.Win32.PostMessage(active, 0x111, (IntPtr)(late ? IDCANCEL : button), IntPtr.Zero);
			}
			else if (GuiKit.Window.Active is GuiKit.Dialog d && d.IsModal)
			{
				if (late || dialog == null)
					d.Close();
				else
					dialog(d);
			}
		});
		timer.Start();
		try { act(); }
		finally { timer.Dispose(); }
	}

	// A saved set list of the named songs (program numbers 1, 2, ...), switched in as HostController does once its
	// set-list edition check passes, and the set-list side panel of that edition showing it.
	PlaylistView ShowSetList(string file, params string[] names)
	{
		var view = new PlaylistView();
		var setList = new SetListModel();
		for (int i = 0; i < names.Length; i++)
		{
			var entry = new SongEntry();
			entry.SetSongFile(Path.Combine(dir, names[i] + ".cantabileSong"));
			entry.SetBankedProgramNumber(i + 1);
			setList.InsertSong(-1, entry);
		}
		setList.OpenFile(file, true);
		setList.SetFilePath(file);
		Call(AppStart.Host, "SwitchSetList", setList);
		return view;
	}

	static void SelectRows(PlaylistView view, int first, int last)
	{
		var table = (GuiKit.Composited.ListView)Field(view, "playlistTable");
		table.MoveCurrentItem(first, GuiKit.Composited.SelectMode.Select, false);
		table.MoveCurrentItem(last, GuiKit.Composited.SelectMode.Extend, false);
	}

	[Fact]
	public void StateCommandsCreateUpdateLockResetAndRenumberStates()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			var song = host.GetCurrentSong();
			var route = new MidiRoute();
			song.GetFirstEntryPoint().GetRoutes().AddItem(route);
			// The states panel of the editing edition, on the song.
			var panel = new StateListPanel();
			panel.SetDocument(song);

			// state.new: the new-state dialog, named and numbered.
			Answering(() => Assert.True(Execute(panel, "state.new")), IDCANCEL, dialog: d =>
			{
				var dlg = (SettingsDialog2)d;
				dlg.SetName("Verse");
				dlg.SetCount(5);
				dlg.OnOK();
			});
			var verse = Assert.Single(song.GetStates());
			Assert.Equal(("Verse", 5), (verse.GetName(), verse.GetBankedProgramNumber()));
			Assert.Same(verse, song.GetCurrentState());

			// state.update stores the route's settings in the current state; state.reset (the part of ChangeState
			// after its states-edition check) brings them back over later edits.
			route.Transpose = 7;
			Assert.True(Execute(panel, "state.update"));
			route.Transpose = 2;
			Assert.True(Execute(panel, "state.reset"));
			typeof(RackDocument).GetMethod("ApplyStateChange", Private).Invoke(song, new object[] { verse, false, false, false, true, null });
			Assert.Equal(7, route.Transpose);

			// state.locked, undone with edit.undo.
			Assert.True(Execute(panel, "state.locked"));
			Assert.True(verse.IsLocked());
			Assert.True(Execute(panel, "edit.undo"));
			Assert.False(verse.IsLocked());

			// A bank up on the selected state.
			((GuiKit.Composited.ListView)Field(panel, "_listView")).MoveCurrentItem(0, GuiKit.Composited.SelectMode.Select, false);
			Assert.True(Execute(panel, "edit.incrementCoarse"));
			Assert.Equal(133, verse.GetBankedProgramNumber());
			panel.SetDocument(null);
		});
	}

	[Fact]
	public void SetListSearchKeepsTheMatchingSongsBestFirst()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var view = ShowSetList(Path.Combine(dir, "Gig.cantabileSetList"), "Autumn Leaves", "Moonlight", "Blue Moon");
			// The text of the find box (edit.find, typed into the transport bar's quick controller) filters the list.
			Call(view, "SetFilter", "moon");
			var found = (List<SongEntry>)Field(view, "filterResults");
			Assert.Equal(new[] { "Moonlight", "Blue Moon" }, found.Select(x => x.GetSongName()));
			Assert.Equal(2, view.GetItemCount());
			// The filtered rows are not the list's rows: editing commands are off while it is filtered.
			Assert.Null(((GuiKit.IProvideCommandTarget)view).GetCommandTarget("edit.delete"));
			Call(view, "SetFilter", "");
			Assert.Equal(4, view.GetItemCount());
		});
	}

	[Fact]
	public void SetListColourIsSetOnTheSelectedSongsAndUndone()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var view = ShowSetList(Path.Combine(dir, "Gig.cantabileSetList"), "One", "Two", "Three");
			var songs = AppStart.Host.GetCurrentSetList().GetSongs();
			SelectRows(view, 0, 1);
			// The colour submenu of the panel's context menu.
			var menu = ((GuiKit.Menu)Call(view, "GetContextMenu")).Items.OfType<CommandMenuItem>().Single();
			menu.OnContainedItemClicked(menu.Items.OfType<CommandMenuItem.ColorMenuItem>().First(x => x.GetColor() == Cantabile.BasicColor.Blue));
			Assert.Equal(new[] { Cantabile.BasicColor.Blue, Cantabile.BasicColor.Blue, Cantabile.BasicColor.Default }, songs.Select(x => x.GetColor()));
			Assert.True(Execute(view, "edit.undo"));
			Assert.All(songs, x => Assert.Equal(Cantabile.BasicColor.Default, x.GetColor()));
		});
	}

	[Fact]
	public void SetListProgramNumbersMoveByProgramOrBank()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var view = ShowSetList(Path.Combine(dir, "Gig.cantabileSetList"), "One", "Two", "Three");
			var songs = AppStart.Host.GetCurrentSetList().GetPlaylistItems();
			SelectRows(view, 1, 2);
			Assert.True(Execute(view, "edit.incrementCoarse"));
			// (The edit reloads the rows; the focused list would select them again.)
			SelectRows(view, 1, 2);
			Assert.True(Execute(view, "edit.decrementFine"));
			Assert.Equal(new[] { 1, 129, 130 }, songs.Select(x => x.GetBankedProgramNumber()));
			// Both steps undo one at a time.
			Assert.True(Execute(view, "edit.undo"));
			Assert.Equal(new[] { 1, 130, 131 }, songs.Select(x => x.GetBankedProgramNumber()));
		});
	}

	[Fact]
	public void SongsAreImportedFromAnotherSetListWithTheNextProgramNumbers()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			AppStart.Host.NewSong();
			string other = Path.Combine(dir, "Other.cantabileSetList");
			ShowSetList(other, "Two", "Three");
			var view = ShowSetList(Path.Combine(dir, "Gig.cantabileSetList"), "One");
			// file.importSongsFromSetList: the file picker, then the picker of its songs (all selected), here
			// without their own program numbers.
			Answering(() => Assert.True(Execute(view, "file.importSongsFromSetList")), IDOK, other, d =>
			{
				((GuiKit.Forms.CheckBox)Field(d, "_showNotConnectedEndPoints")).Checked = false;
				d.OnOK();
			});
			var songs = AppStart.Host.GetCurrentSetList().GetPlaylistItems();
			Assert.Equal(new[] { "One", "Two", "Three" }, songs.Select(x => x.GetSongName()));
			Assert.Equal(new[] { 1, 2, 3 }, songs.Select(x => x.GetBankedProgramNumber()));
			Assert.Empty(errors);
		});
	}

	[Fact]
	public void ChangedSetListIsSavedOnlyWhenThePromptSaysYes()
	{
		Ui.Run(() =>
		{
			var shell = AppStart.Shell();
			var saved = shell.AutoSaveSetLists;
			shell.AutoSaveSetLists = null;
			string file = Path.Combine(dir, "Gig.cantabileSetList");
			var view = ShowSetList(file, "One");
			var setList = AppStart.Host.GetCurrentSetList();
			setList.InsertSong(-1, new TitledSetting { Title = "Encore" });
			Assert.True(setList.IsBusy());
			int Saved()
			{
				var copy = new SetListModel();
				copy.ResetFromFile(file);
				return copy.GetSongs().Count;
			}

			// file.newSetList asks first: Cancel leaves the file as it was, Yes saves the list.
			try
			{
				Answering(() => Execute(view, "file.newSetList"), IDCANCEL);
				Assert.Equal((true, 1), (setList.IsBusy(), Saved()));
				Answering(() => Execute(view, "file.newSetList"), IDYES);
				Assert.Equal((false, 2), (setList.IsBusy(), Saved()));
			}
			finally
			{
				shell.AutoSaveSetLists = saved;
			}
		});
	}

	[Fact]
	public void ProgramStripShowsTheSetListAndATouchLoadsThatSong()
	{
		Ui.Run(() =>
		{
			var shell = AppStart.Shell();
			var host = AppStart.Host;
			foreach (var name in new[] { "One", "Two" })
			{
				host.NewSong();
				host.GetCurrentSong().AddState(name + " intro", 1, null, false, false);
				host.GetCurrentSong().AddState(name + " end", 2, null, false, false);
				Assert.True(host.RenameCurrentSong(Path.Combine(dir, name + ".cantabileSong"), false));
			}
			host.CloseCurrentSong();
			ShowSetList(Path.Combine(dir, "Gig.cantabileSetList"), "One", "Two");

			var strip = ((WorkspaceLayout)shell.Content).GetEffectsPanel();
			var songList = Field(strip, "songList");
			Assert.Equal(2, (int)Call(songList, "GetCount"));
			Assert.Equal("Two", Call(songList, "GetItemText", Call(songList, "GetItem", 1)));
			// Touching the second song's button loads that song; the state strip then shows its states.
			((GuiKit.Composited.Button)Call(songList, "CreateView", 1)).OnClick();
			Assert.True(Ui.Pump(() => host.GetCurrentSong()?.GetFilePath() == Path.Combine(dir, "Two.cantabileSong")), string.Join("\n", errors));
			var stateList = Field(strip, "stateList");
			Assert.Equal(2, (int)Call(stateList, "GetCount"));
			Assert.Equal("Two end", Call(stateList, "GetItemText", Call(stateList, "GetItem", 1)));
		});
	}

	[Fact]
	public void RevertReloadsTheSavedSongAndASetListRenameMovesItsFile()
	{
		Ui.Run(() =>
		{
			var shell = AppStart.Shell();
			var host = AppStart.Host;
			string file = Path.Combine(dir, "One.cantabileSong");
			host.NewSong();
			host.GetCurrentSong().AddState("Verse", 1, null, false, false);
			Assert.True(host.RenameCurrentSong(file, false));
			host.GetCurrentSong().AddState("Extra", 2, null, false, false);
			Assert.True(host.GetCurrentSong().IsModifiedFlag());

			// file.revert in the song's rack area: the discard prompt, then the saved song again.
			shell.GetSongFollower().ShowSong(host.GetCurrentSong());
			var editor = ((WorkspaceLayout)shell.Content).GetSidebarPanel().GetMainPane();
			Answering(() => Assert.True(Execute(editor, "file.revert")), IDYES);
			Assert.Equal(new[] { "Verse" }, host.GetCurrentSong().GetStates().Select(x => x.GetName()));
			Assert.False(host.GetCurrentSong().IsModifiedFlag());

			// edit.rename on a set-list song renames its file.
			host.CloseCurrentSong();
			var view = ShowSetList(Path.Combine(dir, "Gig.cantabileSetList"), "One");
			SelectRows(view, 0, 0);
			Answering(() => Assert.True(Execute(view, "edit.rename")), IDCANCEL, dialog: d =>
			{
				((GuiKit.Forms.TextField)Field(d, "_textField")).Text = "First";
				d.OnOK();
			});
			string renamed = Path.Combine(dir, "First" + Constants.CANTABILE_SONG_EXTENSION);
			Assert.Equal(renamed, ((SongEntry)host.GetCurrentSetList().GetSongs()[0]).GetSongFile());
			Assert.True(File.Exists(renamed) && !File.Exists(file));
		});
	}

	[Fact]
	public void LinkedRackFollowsTheSongsFolderAndAnEmbeddedRackTravelsInsideTheSong()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			string a = Path.Combine(dir, "a"), b = Path.Combine(dir, "b");
			Directory.CreateDirectory(a);
			new Rack().SaveAs(Path.Combine(a, "Keys.cantabileRack"), true);
			host.NewSong();
			// insert.existingRack links the rack file; insert.embeddedRack keeps a rack inside the song.
			host.GetCurrentSong().LoadRackFile(Path.Combine(a, "Keys.cantabileRack"));
			var inner = new Rack();
			inner.AddState("Soft", 1, null, false, false);
			host.GetCurrentSong().AddEmbeddedRack(inner);
			Assert.True(host.RenameCurrentSong(Path.Combine(a, "Song.cantabileSong"), false));
			host.CloseCurrentSong();

			// The song's folder moves with its rack: the link is kept relative to the song.
			Directory.Move(a, b);
			Assert.True(host.OpenSong(Path.Combine(b, "Song.cantabileSong"), null), string.Join("\n", errors));
			var racks = host.GetCurrentSong().GetObjects().OfType<RackHost2>().ToList();
			Assert.Equal(Path.Combine(b, "Keys.cantabileRack"), racks.Single(x => !x.IsEmbedded()).RackFile);
			Assert.Equal("Soft", racks.Single(x => x.IsEmbedded()).EmbeddedRack.GetStates().Single().GetName());
		});
	}

	[Fact]
	public void BackgroundRackFileIsCreatedWhenChosen()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			string file = Path.Combine(dir, "Background.cantabileRack"), old = host.GetGlobalRackFilePath();
			int changed = 0;
			Action counter = () => changed++;
			host.AddBackgroundRackHandler(counter);
			try
			{
				// As the folders page of the options applies its background-rack field.
				host.SetGlobalRackFile(file);
				Assert.Equal((file, 1), (host.GetGlobalRackFilePath(), changed));
				Assert.True(File.Exists(file));
				// It holds an empty rack (loaded as the background rack in that edition).
				var background = host.GetDocumentStore().AcquireItem<Rack>(file, null);
				Assert.Equal(file, background.GetFilePath());
				Assert.Empty(background.GetStates());
				host.GetDocumentStore().ReleaseItem(background, null);
			}
			finally
			{
				host.RemoveBackgroundRackHandler(counter);
				host.SetGlobalRackFile(old);
			}
		});
	}

	[Fact]
	public void TemplateExpressionsKeepWholeNumbersWhole()
	{
		// Whole numbers stay whole, so an integer operator such as a shift works on them.
		Assert.Equal("8", new ContextStack(TokenParser.ParseText("t", "{1 << 3}")).RenderToString());
	}

	// The state list's "insert state" with a state chosen to go before: the new state lands in front of it.
	[Fact]
	public void StateAddedBeforeAnotherIsInsertedInFrontOfIt()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			var song = host.GetCurrentSong();
			song.AddState("Verse", 1, null, false, false);
			var chorus = song.AddState("Chorus", 2, null, false, false);
			song.AddState("Bridge", 3, chorus, false, false);
			Assert.Equal(new[] { "Verse", "Bridge", "Chorus" }, song.GetStates().Select(x => x.GetName()));
		});
	}

	[Fact]
	public void SavedCurrentSongIsAddedToTheSetList()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			var view = ShowSetList(Path.Combine(dir, "Gig.cantabileSetList"), "One");
			host.NewSong();
			string file = Path.Combine(dir, "Two" + Constants.CANTABILE_SONG_EXTENSION);
			Assert.True(host.RenameCurrentSong(file, false));
			// file.addCurrentSongToSetList (a refused file would show a warning box, answered here).
			Answering(() => Assert.True(Execute(view, "file.addCurrentSongToSetList")), IDOK);
			Assert.Equal(new[] { Path.Combine(dir, "One.cantabileSong"), file }, host.GetCurrentSetList().GetPlaylistItems().Select(x => x.GetSongFile()));
		});
	}

	[Fact]
	public void MovingAHiddenShowNoteKeepsTheVisibleNotes()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			var notes = host.GetCurrentSong().GetShowNotes();
			notes.Insert2(-1, new TextNote { Text = "Intro" });
			notes.Insert2(-1, new TextNote { Text = "Cue", Hidden = true });
			notes.Insert2(-1, new TextNote { Text = "Outro" });
			// The show notes panel, hidden notes filtered out.
			var view = new ShowNoteListView();
			view.SetDocument(host.GetCurrentSong());
			// The hidden note moves (as undoing a move does); the visible rows stay.
			notes.Move2(1, 2);
			Assert.Equal(2, ((GuiKit.Composited.IListProvider)view).GetItemCount());
			view.SetDocument(null);
		});
	}

	[Fact]
	public void PrintableSetListTemplateKeepsABraceAfterATagAsText()
	{
		Ui.Run(() =>
		{
			// tools.printableSetList's template: a brace followed by a space right after a tag is text.
			var setList = new SetListModel();
			var page = new StringWriter();
			new ContextStack(TokenParser.ParseText("SetList.html", "<p>{SongCount}{ songs}</p>"), new Cantabile.ReportingShims.SetListShim(setList)).Render(page);
			Assert.Equal("<p>0{ songs}</p>", page.ToString());
		});
	}

	[Fact]
	public void TemplateTestsTheTruthOfAQueriedList() => Ui.Run(() =>
	{
		// The set list's Songs is a query; an empty one is false.
		var shim = new Cantabile.ReportingShims.SetListShim(new SetListModel());
		Assert.Equal("True", new ContextStack(TokenParser.ParseText("t", "{!Songs}"), shim).RenderToString());
	});

	[Fact]
	public void TemplateTestsTheTruthOfADate()
	{
		// A date has no boolean form; like any object it is true.
		Assert.Equal("False", new ContextStack(TokenParser.ParseText("t", "{!When}"), new { When = new DateTime(2024, 5, 1) }).RenderToString());
	}
}
