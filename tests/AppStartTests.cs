using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GuiKit;
using GuiKit.WinInterop;
using Xunit;

namespace Tests;

// Issue 5: the program's start — the shell, its settings, command routing, the options dialog and wizard,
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

	[Fact]
	public void FirstRunWizardCreatesItsPages() => Ui.Run(() =>
	{
		AppStart.Shell();
		var wizard = new ApplicationOptionsDialog(null, true);
		Assert.True(wizard.WizardMode);
		Assert.IsType<AboutOptionsPage>(wizard.Pages[0]);
		foreach (var page in wizard.Pages)
			wizard.EnsurePageLoaded(page);
		Assert.All(wizard.Pages, p => Assert.NotNull(p.View));
		wizard.Dispose();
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

	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern int GetMenuItemCount(IntPtr menu);
}
