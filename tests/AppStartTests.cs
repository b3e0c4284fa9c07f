using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GuiKit;
using GuiKit.WinInterop;
using Xunit;

namespace Tests;

// The program's start — the shell, its settings, command routing, the options dialog and wizard,
// the clean-shutdown marker, the theme and notifications, through the host started as Program.Main does.
public class AppStartTests
{
	const uint WM_INITMENUPOPUP = 0x0117;

	[Fact]
	public void ShellShowsWorkspaceAndMainMenu() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		Assert.Same(shell, AppHost.Shell);
		Assert.IsType<WorkspaceLayout>(shell.Content);
		var menus = shell.Menu.Items.OfType<Menu>().ToList();
		Assert.True(menus.Count >= 5, "top-level menus: " + menus.Count);
		Assert.NotNull(shell.Menu.ItemById("File.Exit"));

		// Opening the File menu builds its native items, as a click on the menu bar does.
		var file = menus[0];
		Win32.SendMessage(shell.Handle, WM_INITMENUPOPUP, file.Handle, IntPtr.Zero);
		Assert.True(GetMenuItemCount(file.Handle) > 5);
	});

	[Fact]
	public void SettingsSavedAreReadBackOnTheNextLoad() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var host = AppStart.Host;
		bool saved = shell.EnableTooltips;
		try
		{
			shell.EnableTooltips = !saved;
			host.SaveSettings();
			Assert.Equal(host.GetDataFolder(), Path.GetDirectoryName(host.GetSettingsFilePath()));
			Assert.True(File.Exists(host.GetSettingsFilePath()));

			// What the next start reads from the file (HostController.Start), applied by LoadSettings.
			shell.EnableTooltips = saved;
			var data = Serializer.Load<Dictionary<string, object>>(host.GetSettingsFilePath(), SerializeOptions.None);
			Assert.Contains("shell", data.Keys);
			var live = host.GetSettingsData();
			live.Clear();
			foreach (var pair in data)
				live.Add(pair.Key, pair.Value);
			host.LoadSettings();
			Assert.Equal(!saved, shell.EnableTooltips);
		}
		finally
		{
			shell.EnableTooltips = saved;
			host.SaveSettings();
		}
	});

	[Fact]
	public void ShellRoutesCommandsToTheWorkspaceHandlers() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var workspace = (WorkspaceLayout)shell.Content;
		shell.Show();
		var target = shell.GetCommandTarget();
		Assert.NotEqual((CommandState)0, target.GetCommandState("view.masterGainLevels"));
		Assert.True(target.ExecuteCommand("view.masterGainLevels", null));
		Assert.True(workspace.GetTrackList().ContainsFocus);
		// An id no view, workspace or shell handles is not run.
		Assert.False(target.ExecuteCommand("no.such.command", null));
	});

	[Fact]
	public void OptionsDialogOpensWithEveryPage() => Ui.Run(() =>
	{
		AppStart.Shell();
		var loaded = new List<bool>();
		int pageCount = 0;
		PostedCallback.Invoke(() =>
		{
			var dialog = Window.AllWindows.OfType<ApplicationOptionsDialog>().Single(d => d.IsModal);
			try
			{
				pageCount = dialog.Pages.Length;
				for (int i = 0; i < dialog.Pages.Length; i++)
					dialog.SelectedPageIndex = i;
				loaded.AddRange(dialog.Pages.Select(p => p.IsLoaded && p.View != null));
			}
			finally { dialog.EndModal(false); }
		});
		ApplicationOptionsDialog.Show(null, false);
		Assert.True(pageCount >= 12, "pages: " + pageCount);
		Assert.All(loaded, Assert.True);
		Assert.Empty(Window.AllWindows.OfType<ApplicationOptionsDialog>().Where(d => d.IsModal));
	});

	// Runs the shell's start (as Program.Main does once the main window shows) with the given startup choice, then
	// stops the engine; errors the host reports are handed back instead of shown.
	internal static List<string> Started(AppHost.StartupSongKind kind, string file, bool firstRun = false)
	{
		var shell = AppStart.Shell();
		var host = AppStart.Host;
		var saved = (shell.StartupSong, shell.StartupSongFile, host.ErrorReported);
		var errors = new List<string>();
		try
		{
			host.ErrorReported = errors.Add;
			(shell.StartupSong, shell.StartupSongFile) = (kind, file);
			shell.OnStarted(firstRun);
			Assert.True(host.GetAudioEngine().IsRunning());
		}
		finally
		{
			host.Deactivate();
			(shell.StartupSong, shell.StartupSongFile, host.ErrorReported) = saved;
		}
		return errors;
	}

	[Fact]
	public void FirstStartShowsTheWizard() => Ui.Run(() =>
	{
		bool wizard = false;
		int tries = 0;
		Action close = null;
		close = () =>
		{
			var dialog = Window.AllWindows.OfType<ApplicationOptionsDialog>().FirstOrDefault(d => d.IsModal);
			if (dialog == null) { if (++tries < 1000) PostedCallback.Invoke(close); return; }
			wizard = dialog.WizardMode;
			dialog.EndModal(false);
		};
		PostedCallback.Invoke(close);
		Assert.Empty(Started(AppHost.StartupSongKind.EmptySetList, null, true));
		Assert.True(wizard);
	});

	// The start opens the song file the settings name; the set-list choices stop at the set-list edition check.
	[Fact]
	public void StartOpensWhatTheStartupSettingsName() => Ui.Run(() =>
	{
		var host = AppStart.Host;
		var file = Path.Combine(Directory.CreateTempSubdirectory("startup").FullName, "Song.json");
		var list = Path.ChangeExtension(file, ".list");
		try
		{
			File.WriteAllText(list, "{}");
			AppStart.Shell().GetRecentSetLists().Insert(0, list);
			host.NewSong();
			Assert.True(host.RenameCurrentSong(file, false));
			host.CloseCurrentSong();
			Assert.Empty(Started(AppHost.StartupSongKind.SongFile, file));
			Assert.Equal(file, host.GetCurrentSong().GetFilePath());

			host.CloseCurrentSong();
			Started(AppHost.StartupSongKind.LastSetList, null);
			Started(AppHost.StartupSongKind.SongsFolder, null);
			Assert.Null(host.GetCurrentSetList());
			Assert.Null(host.GetCurrentSong());
		}
		finally
		{
			AppStart.Shell().GetRecentSetLists().Remove(list);
			host.CloseCurrentSong();
			Directory.Delete(Path.GetDirectoryName(file), true);
		}
	});

	// The shell is the host's view of the selected item: the selected plug-in's variables and the quick controller
	// read it, and a document whose trigger mappings changed is shown again.
	[Fact]
	public void HostSeesTheShellsSelectedItem() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var host = AppStart.Host;
		host.NewSong();
		try
		{
			host.ItemSelected(host.GetCurrentSong());
			Assert.Same(host.GetCurrentSong(), host.SelectedItemProvider());
		}
		finally
		{
			shell.SetActiveObject(null);
			host.CloseCurrentSong();
		}
	});

	[Fact]
	public void CleanShutdownMarkerIsWrittenAtStartAndCleared() => Ui.Run(() =>
	{
		AppStart.Shell();
		string marker = Directory.GetFiles(AppStart.Host.GetDataFolder()).FirstOrDefault(f => Path.GetFileName(f).StartsWith("#"));
		if (marker != null)
			File.Delete(marker);
		var before = Directory.GetFiles(AppStart.Host.GetDataFolder()).ToList();

		Assert.True(CleanShutdownDialog.CheckPreviousShutdown());
		var written = Directory.GetFiles(AppStart.Host.GetDataFolder()).Except(before).Single();

		// A marker left by an unclean shutdown asks first; Cancel stops the start.
		bool asked = false;
		PostedCallback.Invoke(() =>
		{
			var dialog = Window.AllWindows.OfType<CleanShutdownDialog>().Single(d => d.IsModal);
			asked = true;
			dialog.EndModal(false);
		});
		Assert.False(CleanShutdownDialog.CheckPreviousShutdown());
		Assert.True(asked);

		CleanShutdownDialog.ClearShutdownMarker();
		Assert.False(File.Exists(written));
	});

	[Fact]
	public void ThemeLoadsFromThePlainestPack() => Ui.Run(() =>
	{
		AppStart.Shell();
		// The pack the program ships beside itself (001_Cantabile/#-1952125369): its settings file
		// defines nothing, so every colour is the code's built-in default.
		string pack = Path.Combine(AppContext.BaseDirectory, StringTable2.Get(-1952125369));
		Directory.CreateDirectory(pack);
		if (!File.Exists(Path.Combine(pack, StringTable2.Get(-1952171903))))
			File.WriteAllText(Path.Combine(pack, StringTable2.Get(-1952171903)), "{}");
		Assert.True(AppHost.InitializeTheme());
		Assert.Equal(0xFFEDE4DFu, GuiTheme.PanelColor.Value);
		Assert.Equal(0xFFF8F8F8u, GuiTheme.TextColor.Value);
		Assert.NotNull(GuiKit.Composited.ListViewRow.DefaultBackground);

		// A configured theme that no longer exists falls back to a pack that does.
		var data = AppStart.Host.GetSettingsData();
		object saved;
		bool had = data.TryGetValue("shell", out saved);
		data["shell"] = new Dictionary<string, object> { ["theme"] = "no such theme" };
		try
		{
			Assert.True(AppHost.InitializeTheme());
		}
		finally
		{
			if (had) data["shell"] = saved; else data.Remove("shell");
		}
	});

	[Fact]
	public void NotificationHidesItselfThenReportsClosing() => Ui.Run(() =>
	{
		AppStart.Shell();
		int closed = 0;
		NotificationPopup.Show("#title", "#message", () => closed++);
		Assert.True(Ui.Pump(() => closed == 1, 10));

		// Closed explicitly, a popup never runs its callback, and the next one is a fresh popup.
		NotificationPopup.Show("#title", "#message", () => closed += 10);
		NotificationPopup.Close();
		Ui.PumpFor(1.5);
		NotificationPopup.Show("#title", "#again", () => closed += 100);
		Assert.True(Ui.Pump(() => closed == 101, 10), "closed: " + closed);
	});

	[Fact]
	public void FileNewFromTheMainMenuGivesANewSong() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var before = AppStart.Host.GetCurrentSong();
		// Opening the File menu makes the shell the menu's command window; the click goes through
		// its command target to the shell's handler.
		var file = shell.Menu.Items.OfType<Menu>().First();
		Win32.SendMessage(shell.Handle, WM_INITMENUPOPUP, file.Handle, IntPtr.Zero);
		shell.Menu.ItemById("File.New").PerformClick();
		Assert.NotNull(AppStart.Host.GetCurrentSong());
		Assert.NotSame(before, AppStart.Host.GetCurrentSong());
	});

	[Fact]
	public void CurrentSongIsShownInTheRackSplitView() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var workspace = (WorkspaceLayout)shell.Content;
		AppStart.Host.NewSong();
		var pane = workspace.GetSidebarPanel().GetMainPane();
		Assert.Same(AppStart.Host.GetCurrentSong(), pane.GetCurrentDocument());
		// The rack area, the last pane of its splitter, takes the width beside the side panel.
		shell.Show();
		shell.ClientSize = new Size(1000, 700);
		Ui.PumpFor(0.2);
		Assert.True(pane.Frame.Width > 0);
		var row = pane.RoutingPanel.GetListView().FindActiveItem<GuiKit.Composited.View>(0);
		Assert.True(row != null && row.Frame.Width > 0);
	});

	[Fact]
	public void GeneralPageAppliesTheSettingsItShows() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var saved = shell.AutoSaveSongsFromMidi;
		shell.AutoSaveSongsFromMidi = false;
		var dialog = new ApplicationOptionsDialog(typeof(GeneralOptionsPage), false);
		try
		{
			dialog.EnsurePageLoaded(dialog.Pages.OfType<GeneralOptionsPage>().Single());
			dialog.ApplyChanges();
			Assert.False(shell.AutoSaveSongsFromMidi);
		}
		finally
		{
			shell.AutoSaveSongsFromMidi = saved;
			dialog.Dispose();
		}
	});

	/// <summary>
	/// A started timer that confirms each native message box once it is up, handing on its text.
	/// </summary>
	internal static GuiKit.Timer ConfirmMessageBoxes(Action<string> shown)
	{
		var timer = new GuiKit.Timer(0.2, t =>
		{
			var active = Win32.GetActiveWindow();
			if (active == IntPtr.Zero || Win32.GetClassName(active) != "#32770")
				return;
			var text = new System.Text.StringBuilder(256);
			Win32.GetWindowText(Win32.GetDlgItem(active, 0xFFFF), text, text.Capacity);
			shown(text.ToString());
			Win32.PostMessage(active, 0x0111, (IntPtr)1, IntPtr.Zero);
		});
		timer.Start();
		return timer;
	}

	[Fact]
	public void HostErrorsAreShownInAMessageBox() => Ui.Run(() =>
	{
		AppStart.Shell();
		string path = Path.Combine(AppStart.Host.GetDataFolder(), "broken.song");
		File.WriteAllText(path, "not a song");
		string shown = null;
		var timer = ConfirmMessageBoxes(text => shown = text);
		try { Assert.False(AppStart.Host.OpenSong(path, null)); }
		finally { timer.Dispose(); File.Delete(path); }
		Assert.Equal(StringTable2.Get(-1952064403), shown);
	});

	[Fact]
	public void PreferencesRegisterButtonsRegisterAndUnregisterTheFileType() => Ui.Run(() =>
	{
		AppStart.Shell();
		var dialog = new ApplicationOptionsDialog(typeof(PreferencesPage), false);
		var shown = new List<string>();
		var timer = ConfirmMessageBoxes(shown.Add);
		var log = AppStart.Host.GetConsoleLog();
		try
		{
			var page = dialog.Pages.OfType<PreferencesPage>().Single();
			dialog.EnsurePageLoaded(page);
			// The register and unregister buttons, as a click runs them: the shell registration of the host.
			GuiKit.Forms.Button Find(int text) => page.View.AllSubViews(false, false).OfType<GuiKit.Forms.Button>().Single(b => b.Text == Localize(StringTable2.cca(text)));
			Find(-1952148603).OnClick();
			Assert.True(log.IsRegistered());
			Find(-1952149380).OnClick();
			Assert.False(log.IsRegistered());
		}
		finally { timer.Dispose(); dialog.Dispose(); }
		Assert.Equal(new[] { Localize(StringTable2.cca(-1952150231)), Localize(StringTable2.cca(-1952150123)) }, shown);
		// The file type is registered to the program itself, not to its App.dll.
		string registered = null;
		CoreInterop.Interop_GetString(log.GetHandle(), 7, 0, s => registered = s);
		Assert.Equal(Environment.ProcessPath, registered);
	});

	[Fact]
	public void ExternalToolAddedOnItsPageIsSavedAndRuns() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var host = AppStart.Host;
		var savedTools = shell.ExternalTools.ToList();
		string dir = Path.Combine(Path.GetTempPath(), "tool-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		// The dialog adds this page only for the Professional edition: the test starts behind that check.
		var dialog = new ApplicationOptionsDialog(null, false);
		var page = new ExternalToolsOptionsPage();
		dialog.Pages = dialog.Pages.Append(page).ToArray();
		try
		{
			dialog.EnsurePageLoaded(page);
			page.View.AllSubViews(false, false).OfType<GuiKit.Forms.Button>()
				.Single(b => b.Text == Localize(StringTable2.Decode(-1952100580))).OnClick();
			var fields = page.View.AllSubViews(false, false).OfType<GuiKit.Forms.TextField>().ToList();
			fields[1].Text = "cmd.exe /c echo tool> ran.txt";
			fields[2].Text = dir;
			dialog.ApplyChanges();
			host.SaveSettings();

			// Read back as the next start does (HostController.Start, then LoadSettings).
			shell.ExternalTools.Clear();
			var data = Serializer.Load<Dictionary<string, object>>(host.GetSettingsFilePath(), SerializeOptions.None);
			var live = host.GetSettingsData();
			live.Clear();
			foreach (var pair in data)
				live.Add(pair.Key, pair.Value);
			host.LoadSettings();
			var tool = shell.ExternalTools.Last();
			Assert.Equal(dir, tool.InitialDirectory);

			// ExternalCommand.Execute stops without the ExternalTools edition; this is its run after that check.
			var macros = host.GetAudioEngine().GetBindingTemplate();
			GuiKit.Platform.Exec(macros.Resolve(tool.Command, null), macros.Resolve(tool.InitialDirectory, null));
			Assert.True(Ui.Pump(() => File.Exists(Path.Combine(dir, "ran.txt")), 30));
		}
		finally
		{
			shell.ExternalTools.Clear();
			shell.ExternalTools.AddRange(savedTools);
			host.SaveSettings();
			dialog.Dispose();
		}
	});

	[Fact]
	public void OptionsOkAppliesAfterTheInputPageWasShown() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var host = AppStart.Host;
		bool saved = host.WrapAtEndOfSetList;
		string savedPage = shell.LastSelectedOptionsPage, shown = null;
		var timer = ConfirmMessageBoxes(text => shown = text);
		PostedCallback.Invoke(() =>
		{
			var dialog = Window.AllWindows.OfType<ApplicationOptionsDialog>().Single(d => d.IsModal);
			try
			{
				// The second box on the page: wrap at the end of the set list.
				dialog.Pages.OfType<InputOptionsPage>().Single().View.AllSubViews().OfType<GuiKit.Forms.CheckBox>().ElementAt(1).Checked = !saved;
				dialog.OnOK();
			}
			finally { if (dialog.Visible) dialog.EndModal(false); }
		});
		try
		{
			ApplicationOptionsDialog.Show(typeof(InputOptionsPage), false);
			Assert.Null(shown);
			Assert.Equal(!saved, host.WrapAtEndOfSetList);
		}
		finally
		{
			timer.Dispose();
			host.WrapAtEndOfSetList = saved;
			shell.LastSelectedOptionsPage = savedPage;
			host.SaveSettings();
		}
	});

	// The program's Localizer (002 holds one of the same name).
	internal static string Localize(string text) =>
		(string)typeof(AppHost).Assembly.GetType("Localizer").GetMethod("Localize").Invoke(null, new object[] { text });

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern int GetMenuItemCount(IntPtr menu);
}
