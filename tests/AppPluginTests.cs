using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GuiKit;
using GuiKit.Forms;
using Xunit;

namespace Tests;

// Plug-in scan, library, selector, hosting in a rack and the plug-in editor. The engine
// stand-in answers plug-in files as plain plug-ins (8 programs of 8 parameters); none is run.
public class AppPluginTests : IDisposable
{
	readonly string dir = Path.Combine(Path.GetTempPath(), "plugs-" + Guid.NewGuid().ToString("N"));
	string oldPath;

	public AppPluginTests()
	{
		Directory.CreateDirectory(Path.Combine(dir, "Sub"));
		foreach (var f in new[] { "Beta.vst", "Alpha.vst", "Sub/Gamma.vst3", "readme.txt" })
			File.WriteAllText(Path.Combine(dir, f), "not a module");
		Ui.Run(() => { AppStart.Shell(); oldPath = AppStart.Host.GetCommandRouter().VstPluginPath; });
	}

	public void Dispose()
	{
		Ui.Run(() =>
		{
			AppStart.Host.CloseCurrentSong();
			var lib = AppStart.Host.GetCommandRouter();
			lib.VstPluginPath = oldPath;
			lib.ScanPlugins(false);
		});
		try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
	}

	// The start loads the plug-in library, scanning its folder first as the library's scan-at-start setting asks,
	// before it starts the engine and opens an empty song (the startup choice given).
	[Fact]
	public void StartLoadsThePluginLibrary() => Ui.Run(() =>
	{
		var lib = AppStart.Host.GetCommandRouter();
		lib.VstPluginPath = dir;
		AppStartTests.Started(AppHost.StartupSongKind.EmptySong, null);
		Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, lib.GetVisiblePlugins().Select(p => p.Name).OrderBy(n => n));
		Assert.NotNull(AppStart.Host.GetCurrentSong());
	});

	// The plug-in page of the options dialog, applied and rescanned as ApplicationOptionsDialog.Show
	// does on OK when the path changed. (OK itself fails in GeneralOptionsPage, which has no layout.)
	static void ScanFromOptionsPage(string folder)
	{
		var lib = AppStart.Host.GetCommandRouter();
		using (var dlg = new ApplicationOptionsDialog(typeof(PluginOptionsPage), false))
		{
			var page = dlg.Pages.OfType<PluginOptionsPage>().Single();
			page.View.AllSubViews().OfType<TextField>().First().Text = folder;
			page.ApplyChanges();
		}
		Assert.Equal(folder, lib.VstPluginPath);
		var errors = new System.Collections.Generic.List<string>();
		var shown = AppStart.Host.ErrorReported;
		AppStart.Host.ErrorReported = errors.Add;
		bool scanned;
		try { scanned = lib.ScanPlugins(true); }
		finally { AppStart.Host.ErrorReported = shown; }
		Assert.Empty(errors);
		Assert.True(scanned);
	}

	// The "insert.plugin" command on the song's rack area, choosing `name` in the selector.
	static PluginHost InsertThroughSelector(string name)
	{
		bool chosen = false;
		int tries = 0;
		Action choose = null;
		choose = () =>
		{
			var dlg = Window.Active as PluginSelectorDialog;
			var item = AppStart.Host.GetCommandRouter().GetVisiblePlugins().FirstOrDefault(p => p.Name == name);
			if (dlg == null || !dlg.IsModal)
			{
				// Wait for the selector to be the active modal window; give up by closing it.
				if (++tries < 100) PostedCallback.Invoke(choose);
				else (Window.Active as Dialog)?.Close();
				return;
			}
			var grid = typeof(PluginSelectorDialog).GetField("_pluginGrid", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
			if (item == null)
			{
				dlg.Close();
				return;
			}
			grid.GetType().GetProperty("SelectedItem").SetValue(grid, item);
			chosen = true;
			dlg.OnOK();
		};
		PostedCallback.Invoke(choose);
		// The song shown in the rack area (the shell does not yet do this on NewSong by itself), and
		// the command as the shell's routing reaches that area.
		AppStart.Shell().GetSongFollower().ShowSong(AppStart.Host.GetCurrentSong());
		var workspace = (WorkspaceLayout)typeof(AppHost).GetMethod("GetWorkspace", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AppStart.Shell(), null);
		var target = workspace.GetSidebarPanel().GetCommandTarget("insert.plugin");
		Assert.True(target.ExecuteCommand("insert.plugin", null));
		Assert.True(chosen);
		return AppStart.Host.GetCurrentSong().GetObjects().OfType<PluginHost>().Single(p => p.PluginPath.EndsWith(name + ".vst"));
	}

	[Fact]
	public void ScanOfAFolderFillsTheLibraryWithItsPluginFiles() => Ui.Run(() =>
	{
		AppStart.Shell();
		ScanFromOptionsPage(dir);
		var lib = AppStart.Host.GetCommandRouter();
		Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, lib.GetVisiblePlugins().Select(p => p.Name));
		Assert.Equal(Path.Combine(dir, "Beta.vst"), lib.FindPlugin("beta", null).Path);
		Assert.Equal(new[] { "Gamma" }, lib.Search("gam").Select(p => p.Name));

		// A removed file leaves the library on the next scan; the cache keeps the others.
		File.Delete(Path.Combine(dir, "Alpha.vst"));
		Assert.True(lib.ScanPlugins(true));
		Assert.Equal(new[] { "Beta", "Gamma" }, lib.GetVisiblePlugins().Select(p => p.Name));
	});

	[Fact]
	public void SelectorInsertsTheChosenPluginIntoTheSongRack() => Ui.Run(() =>
	{
		AppStart.Shell();
		ScanFromOptionsPage(dir);
		AppStart.Host.NewSong();
		var plugin = InsertThroughSelector("Beta");
		Assert.Equal(Path.Combine(dir, "Beta.vst"), plugin.PluginPath);
		Assert.NotNull(plugin.GetPluginInstance());
		Assert.Equal("Beta", plugin.GetPluginInfo().Name);
		Assert.Equal(Cantabile.PluginGroup.AllPlugins, AppStart.Host.GetCommandRouter().LastUsedGroup);
		Assert.Contains(AppStart.Host.GetCommandRouter().GetRecentItems(), p => p.Name == "Beta");
	});

	[Fact]
	public void EditorChangesParametersAndProgramsAndPresetFilesRoundTrip() => Ui.Run(() =>
	{
		AppStart.Shell();
		ScanFromOptionsPage(dir);
		AppStart.Host.NewSong();
		var plugin = InsertThroughSelector("Alpha");
		var session = plugin.GetPluginInstance();
		var editor = PluginEditor.Create(plugin, true);
		try
		{
			Ui.PumpFor(0.2);
			// A parameter row of the editor's list, moved as its slider reports a drag.
			Assert.Equal(8, editor.GetItemCount());
			var row = (GuiKit.Composited.View)editor.GetItemView(2);
			var slider = row.AllSubViews(false).OfType<ValueSlider>().Single();
			slider.ValueChanged(0.75);
			Assert.Equal(0.75f, session.GetLevel(2));
			// Another program (as the editor's program list does) keeps its own values.
			session.SeekTo(3);
			Assert.Equal(0f, session.GetLevel(2));
			row = (GuiKit.Composited.View)editor.GetItemView(2);
			row.AllSubViews(false).OfType<ValueSlider>().Single().ValueChanged(0.25);
			Assert.Equal(3, session.GetOffset());
			Assert.Equal(0.25f, session.GetLevel(2));
			Assert.Equal(0.75f, session.GetProgramParameters(0)[2]);
			Ui.PumpFor(0.2);

			// Program file: export, change, import.
			string programFile = Path.Combine(dir, "Alpha.prog");
			Serializer.Save(programFile, plugin.CreateProgramSnapshot(), SerializeOptions.None, null);
			session.SetLevel(2, 0.5f, true);
			plugin.ApplyProgramSnapshot(Serializer.Load<PluginHost.ProgramMorphSnapshot>(programFile, SerializeOptions.None));
			Assert.Equal(0.25f, session.GetLevel(2));

			// Bank file: every program comes back.
			string bankFile = Path.Combine(dir, "Alpha.prg");
			Serializer.Save(bankFile, plugin.CreateMorphSnapshot(), SerializeOptions.None, null);
			session.SeekTo(0);
			session.SetLevel(2, 0.1f, true);
			plugin.ApplyMorphSnapshot(Serializer.Load<PluginHost.BankSnapshot>(bankFile, SerializeOptions.None));
			Assert.Equal(0.75f, session.GetLevel(2));
			Assert.Equal(0.25f, session.GetProgramParameters(3)[2]);
		}
		finally
		{
			editor.Close();
			Ui.PumpFor(0.2);
		}
	});

	[Fact]
	public void PresetOfAnotherPluginIsRefusedAndChangesNothing() => Ui.Run(() =>
	{
		AppStart.Shell();
		ScanFromOptionsPage(dir);
		AppStart.Host.NewSong();
		var beta = InsertThroughSelector("Beta");
		var session = beta.GetPluginInstance();
		session.SetLevel(1, 0.5f, true);
		var program = beta.CreateProgramSnapshot();
		program.PluginId = "Alpha";
		program.ProgramData = new byte[32];
		var bank = beta.CreateMorphSnapshot();
		bank.PluginId = "Alpha";
		bank.BankData = new byte[256];
		Assert.Throws<InvalidOperationException>(() => beta.ApplyProgramSnapshot(program));
		Assert.Throws<InvalidOperationException>(() => beta.ApplyMorphSnapshot(bank));
		Assert.Equal(0.5f, session.GetLevel(1));
	});

	[Fact]
	public void RackRowSwitchesRunModeAndBypassAndOpensTheParameterWindow() => Ui.Run(() =>
	{
		AppStart.Shell();
		ScanFromOptionsPage(dir);
		AppStart.Host.NewSong();
		var plugin = InsertThroughSelector("Beta");
		var workspace = (WorkspaceLayout)typeof(AppHost).GetMethod("GetWorkspace", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AppStart.Shell(), null);
		var tree = workspace.GetSidebarPanel().GetMainPane().RoutingPanel;
		var row = (PluginEditorView)tree.GetItemView(AppStart.Host.GetCurrentSong().GetObjects().IndexOf(plugin));
		Func<string, bool> run = id => ((IProvideCommandTarget)row).GetCommandTarget(id).ExecuteCommand(id, null);

		// Unloading keeps the program and values the plug-in had; running loads them back.
		plugin.GetPluginInstance().SeekTo(3);
		plugin.GetPluginInstance().SetLevel(1, 0.5f, true);
		Assert.True(run("edit.runModeSuspended"));
		Assert.Equal(Cantabile.RunMode.Suspended, plugin.GetRunMode());
		Assert.True(run("edit.runModeUnloaded"));
		Assert.Null(plugin.GetPluginInstance());
		Assert.True(run("edit.runModeRunning"));
		Assert.Equal(3, plugin.GetPluginInstance().GetOffset());
		Assert.Equal(0.5f, plugin.GetPluginInstance().GetLevel(1));

		// The row's bypass button.
		var bypass = row.AllSubViews(false).OfType<ImageToggleButton>().Single(b => b.ID == 2);
		bypass.Click();
		Assert.True(plugin.GetAudioBypass());
		Assert.True(bypass.StateChecked);

		// The parameter window opens as the session's window and lets go of it at its close button.
		Assert.True(run("edit.parameters"));
		var window = Assert.IsType<PluginEditor>(plugin.GetPluginInstance().GetSecondaryHandle());
		window.OnClose();
		Ui.PumpFor(0.2);
		Assert.Null(plugin.GetPluginInstance().GetSecondaryHandle());
	});

	// Hiding a plug-in (the selector's "hide") takes it out of the id lookup built before; showing it puts it back.
	[Fact]
	public void HiddenPluginIsNoLongerFoundById() => Ui.Run(() =>
	{
		AppStart.Shell();
		ScanFromOptionsPage(dir);
		var lib = AppStart.Host.GetCommandRouter();
		var beta = lib.FindPlugin("beta", null);
		Assert.NotNull(beta);
		try
		{
			lib.SetHidden(beta, true);
			Assert.Null(lib.FindPlugin("beta", null));
		}
		finally
		{
			lib.SetHidden(beta, false);
		}
		Assert.Same(beta, lib.FindPlugin("beta", null));
	});

	// The plug-in's row in the song's rack area.
	static PluginEditorView RackRow(PluginHost plugin)
	{
		var workspace = (WorkspaceLayout)typeof(AppHost).GetMethod("GetWorkspace", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AppStart.Shell(), null);
		return (PluginEditorView)workspace.GetSidebarPanel().GetMainPane().RoutingPanel.GetItemView(AppStart.Host.GetCurrentSong().GetObjects().IndexOf(plugin));
	}

	// With program numbers shown from 0 (the base program number option), typing 3 on the row's
	// program button selects the program shown as 3.
	[Fact]
	public void TypedProgramNumberFollowsTheBaseProgramNumber() => Ui.Run(() =>
	{
		AppStart.Shell();
		ScanFromOptionsPage(dir);
		AppStart.Host.NewSong();
		var plugin = InsertThroughSelector("Beta");
		var button = RackRow(plugin).AllSubViews(false).OfType<MenuButton>().Single(b => b.ID == 7);
		int offset = ProgramNumberConverter.ProgramNumberOffset;
		try
		{
			ProgramNumberConverter.ProgramNumberOffset = 0;
			Assert.True(button.AcceptTypedText("3"));
		}
		finally
		{
			ProgramNumberConverter.ProgramNumberOffset = offset;
		}
		Assert.Equal(3, plugin.GetPluginInstance().GetOffset());
	});

	// Clearing the search box goes back to the category chosen before the search, with that category's plug-ins.
	[Fact]
	public void ClearingTheSearchShowsTheCategoryChosenBefore() => Ui.Run(() =>
	{
		AppStart.Shell();
		ScanFromOptionsPage(dir);
		var lib = AppStart.Host.GetCommandRouter();
		var group = lib.DefaultGroup;
		var beta = lib.FindPlugin("beta", null);
		var dlg = new PluginSelectorDialog(lib);
		try
		{
			lib.SetFavourite(beta, true);
			lib.DefaultGroup = Cantabile.PluginGroup.Favourites;
			dlg.Show();
			var grid = (ListView<AudioDeviceInfo>)typeof(PluginSelectorDialog).GetField("_pluginGrid", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
			var search = (TextField)typeof(PluginSelectorDialog).GetField("_searchText", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
			Assert.Equal(new[] { beta }, grid.Items);
			// Typed and then deleted, as the edit box reports each change.
			search.Text = "gam";
			search.OnChanged();
			Assert.Equal(new[] { "Gamma" }, grid.Items.Select(p => p.Name));
			search.Text = "";
			search.OnChanged();
			Assert.Equal(new[] { beta }, grid.Items);
		}
		finally
		{
			dlg.Close();
			lib.SetFavourite(beta, false);
			lib.DefaultGroup = group;
		}
	});
	[System.Runtime.InteropServices.DllImport("user32.dll")]
	static extern bool SetKeyboardState(byte[] state);

	// Ctrl+click on the rack row's pan slider puts the pan back to its default: centre.
	[Fact]
	public void CtrlClickOnTheRowsPanSliderCentresThePan() => Ui.Run(() =>
	{
		AppStart.Shell();
		ScanFromOptionsPage(dir);
		AppStart.Host.NewSong();
		var plugin = InsertThroughSelector("Beta");
		var pan = RackRow(plugin).AllSubViews(false).OfType<ValueSlider2>().Single(s => s.ID == 12);
		plugin.SetFadePosition(-0.5f);
		var keys = new byte[256];
		try
		{
			keys[KeyCodes.control] = 0x80;
			SetKeyboardState(keys);
			typeof(ValueSlider2).GetMethod("OnPointerEvent", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(pan, new object[] { PointerEvent.Down, 0, new Vector() });
		}
		finally
		{
			keys[KeyCodes.control] = 0;
			SetKeyboardState(keys);
		}
		Assert.Equal(0f, plugin.GetFadePosition());
	});
}
