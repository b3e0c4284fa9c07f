using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GuiKit;
using Xunit;

namespace Tests;

// Audio and MIDI ports and channel layouts of the environment and of racks, the monitor
// panel, the routing graph's routes and faders, through the program's own pages, dialogs and commands.
public class AppRoutingTests
{
	internal const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

	internal static object Field(object target, string name) => target.GetType().GetField(name, Private).GetValue(target);

	internal static object Call(object target, string method, params object[] args) => target.GetType().GetMethod(method, Private).Invoke(target, args);

	// The rows of a panel's list view.
	internal static List<object> Rows(object list) => ((IEnumerable)list.GetType().GetProperty("Items").GetValue(list)).Cast<object>().ToList();

	internal static void Select(object list, int index) => list.GetType().GetProperty("SelectedIndex").SetValue(list, index);

	// Runs body on a new song in the shell with a file of that name in a new folder; the song is closed and the
	// folder removed afterwards.
	static void OnNewSong(string name, Action<HostController, string> body)
	{
		var dir = System.IO.Directory.CreateTempSubdirectory("routing").FullName;
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			try
			{
				body(host, System.IO.Path.Combine(dir, name));
			}
			finally
			{
				host.CloseCurrentSong();
			}
		});
		System.IO.Directory.Delete(dir, true);
	}

	// Saves the current song to file, closes it and opens it again.
	static void Reopen(HostController host, string file)
	{
		Assert.True(host.RenameCurrentSong(file, false));
		host.CloseCurrentSong();
		Assert.True(host.OpenSong(file, null));
	}

	// As the routing tree's "add route" footer makes it: from an audio port of the song's inputs to a port of its outputs.
	static AudioRouteObject RouteToOutputs(SongProject song, string port)
	{
		var inputs = song.GetFirstEntryPoint();
		var outputs = song.GetObjects().OfType<OutputPortsBlock>().Single();
		var route = new AudioRouteObject();
		route.SetPortName(inputs.GetBackupPorts(true).First());
		song.MoveRoute(inputs, route, -1);
		route.SetTargetKind(outputs.GetKind());
		route.SetTargetName(outputs.ReadName());
		route.SetPluginName(port);
		return route;
	}

	// Runs act on the dialog of type T once its DoModal is running, then confirms it as OK does
	// (an error is handed back instead of shown in a message box).
	internal static System.Runtime.CompilerServices.StrongBox<Exception> WhenModal<T>(Action<T> act) where T : Dialog
	{
		var error = new System.Runtime.CompilerServices.StrongBox<Exception>();
		Timer timer = null;
		timer = new Timer(0.05, t =>
		{
			var dlg = Window.AllWindows.OfType<T>().LastOrDefault();
			if (dlg == null || !dlg.IsModal)
				return;
			timer.Stop();
			try { act(dlg); dlg.ApplyChanges(); dlg.EndModal(true); }
			catch (Exception x) { error.Value = x; dlg.EndModal(false); }
		});
		timer.Start();
		return error;
	}

	[Fact]
	public void EnvironmentAudioPortsPageMovesAChannelAndSavesTheLayout() => Ui.Run(() =>
	{
		AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		try
		{
			var port = new MidiRouterNode { Name = "Mics", Enabled = true };
			port.GetChannels().AddRange(new[] { new AssignmentMap { Name = "L" }, new AssignmentMap { Name = "R" } });
			engine.AudioInputPorts.Add(port);
			using (var dlg = new ApplicationOptionsDialog(typeof(MidiOptionsPage), false))
			{
				var page = dlg.Pages.OfType<MidiOptionsPage>().Single();
				var panel = Field(page, "_presetHost");
				var list = Field(panel, "_list");
				// The page lists copies of the engine's ports, a row per port and a row per channel.
				int r = Rows(list).FindIndex(x => x.GetType().Name == "ChannelRow" && ((ConfigurationBase)Field(x, "<Channel>k__BackingField")).Name == "R" && ((IChannelCollection)Field(Field(x, "<Group>k__BackingField"), "<Data>k__BackingField")).Name == "Mics");
				Select(list, r);
				((GuiKit.Forms.Button)Field(panel, "_buttonUp")).Click();
				Assert.Equal(new[] { "L", "R" }, port.GetChannels().Select(c => c.Name));
				page.ApplyChanges();
			}
			var saved = engine.AudioInputPorts.Single(p => p.Name == "Mics");
			Assert.NotSame(port, saved);
			Assert.Equal(new[] { "R", "L" }, saved.GetChannels().Select(c => c.Name));
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
		}
	});

	[Fact]
	public void MidiPortsPageBindsAPortToADeviceFromItsContextMenu() => Ui.Run(() =>
	{
		AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		try
		{
			engine.MidiInputPorts.Add(new MidiInputTrack { Name = "Pads", Enabled = true });
			string device = MidiSender.GetDeviceNames()[0];
			using (var dlg = new ApplicationOptionsDialog(typeof(MidiClockOptionsPage), false))
			{
				var page = dlg.Pages.OfType<MidiClockOptionsPage>().Single();
				var panel = Field(page, "_channelList");
				var list = Field(panel, "allItemsListView");
				Select(list, Rows(list).FindIndex(x => ((ChannelBase)x).Name == "Pads"));
				var menu = (Menu)Call(panel, "BuildListViewContextMenu");
				menu.ContainedItemClicked(menu.Items.OfType<MenuItem>().First(m => m.CommandId == device));
				page.ApplyChanges();
			}
			Assert.Equal(new[] { device }, engine.MidiInputPorts.Single(p => p.Name == "Pads").GetMidiDevices());
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
		}
	});

	[Fact]
	public void RackAudioPortsCommandRemovesAChannelFromTheRacksPort() => Ui.Run(() =>
	{
		AppStart.Shell();
		var rack = new Rack();
		// The row of the rack's input ports in its routing tree hands the command to the ports handler.
		var strip = new TrackStripView();
		strip.BindTrack(rack.GetFirstEntryPoint());
		var target = ((IProvideCommandTarget)strip).GetCommandTarget("edit.audioPorts");
		var error = WhenModal<FileItemsDialog>(dlg =>
		{
			var panel = Field(dlg, "m_mappingsList");
			var list = Field(panel, "_list");
			// Rows: Main (input), L, R, Cue (output), L, R.
			Select(list, 2);
			((GuiKit.Forms.Button)Field(panel, "_buttonDelete")).Click();
		});
		Assert.True(target.ExecuteCommand("edit.audioPorts", null));
		Assert.Null(error.Value);
		var main = rack.GetAudioPorts().Single(p => p.IsInput);
		Assert.Equal(new[] { "L" }, main.Channels.Select(c => c.Name));
		var copy = Serializer.Clone(rack);
		Assert.Equal(new[] { 1, 2 }, copy.GetAudioPorts().Select(p => p.Channels.Count));
	});

	[Fact]
	public void RackMidiPortsCommandPastesACopyOfAPortUnderANewName() => Ui.Run(() =>
	{
		AppStart.Shell();
		var rack = new Rack();
		var strip = new TrackStripView();
		strip.BindTrack(rack.GetFirstEntryPoint());
		var target = ((IProvideCommandTarget)strip).GetCommandTarget("edit.midiPorts");
		var error = WhenModal<ItemSelectionDialog>(dlg =>
		{
			var panel = Field(dlg, "_editor");
			var list = Field(panel, "allItemsListView");
			Select(list, 0);
			Call(panel, "CopySelectedToClipboard");
			Call(panel, "PasteFromClipboard");
		});
		Assert.True(target.ExecuteCommand("edit.midiPorts", null));
		Assert.Null(error.Value);
		var names = rack.GetMidiPorts().Select(p => p.Name).ToList();
		Assert.Equal(3, names.Count);
		Assert.Equal(3, names.Distinct().Count());
	});

	[Fact]
	public void MonitorPanelListsTheMonitoredPortsWhenTheSessionChanges() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var host = AppStart.Host;
		var engine = host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		try
		{
			var monitor = ((WorkspaceLayout)shell.Content).GetInspectorPanel().GetMixerPanel();
			engine.MidiInputPorts.Add(new MidiInputTrack { Name = "Watch", Enabled = true });
			engine.MidiOutputPorts.Add(new MidiInputChannel { Name = "Watch", Enabled = true });
			engine.MidiOutputPorts.Add(new MidiInputChannel { Name = "Hidden", Enabled = true, ShowInMonitor = false });
			// The options dialog reports a session change when it is confirmed.
			host.NotifySessionChanged();
			var entries = ((IEnumerable)Field(monitor, "__listItems")).Cast<object>().Where(e => (bool)Field(e, "IsHeader")).ToList();
			var watch = entries.Single(e => (string)Field(e, "DisplayName") == "Watch");
			Assert.NotNull(Field(watch, "PrimaryItem"));
			Assert.NotNull(Field(watch, "SecondaryItem"));
			Assert.DoesNotContain(entries, e => (string)Field(e, "DisplayName") == "Hidden");
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
			host.NotifySessionChanged();
		}
	});

	[Fact]
	public void RackStripHandsThePortCommandsToItsRacksPortsAndKeepsItsRunModeCommands() => Ui.Run(() =>
	{
		AppStart.Shell();
		var host = AppStart.Host;
		host.NewSong();
		try
		{
			var rack = new Rack();
			host.GetCurrentSong().AddEmbeddedRack(rack);
			// The song's routing tree shows an embedded rack as a RackView row. Loading the rack into
			// its host is the part of LoadRack after its embedded-racks edition check.
			var row = host.GetCurrentSong().GetObjects().OfType<RackHost2>().Single();
			row.AttachRack(row.EmbeddedRack);
			var view = new RackView();
			view.AttachRack(row);
			var strip = (IProvideCommandTarget)view;
			Assert.NotEqual((CommandState)0, strip.GetCommandTarget("edit.runModeSuspended").GetCommandState("edit.runModeSuspended"));
			var target = strip.GetCommandTarget("edit.midiPorts");
			Assert.Equal(CommandState.Enabled, target.GetCommandState("edit.midiPorts"));
			ItemSelectionDialog shown = null;
			var error = WhenModal<ItemSelectionDialog>(dlg => shown = dlg);
			Assert.True(target.ExecuteCommand("edit.midiPorts", null));
			Assert.Null(error.Value);
			Assert.Equal(row.EmbeddedRack.GetMidiPorts().Select(p => p.Name), ((IEnumerable<ChannelBase>)Call(Field(shown, "_editor"), "GetItems")).Select(p => p.Name));
		}
		finally
		{
			// The rack was not taken from the document store: the song has nothing to release.
			host.GetCurrentSong().GetObjects().OfType<RackHost2>().Single().AttachRack(null);
			host.CloseCurrentSong();
		}
	});

	[Fact]
	public void AudioRouteGainIsKeptPerStateAndSavedWithTheSong() => OnNewSong("wires.cantabileSong", (host, file) =>
	{
		var song = host.GetCurrentSong();
		var outputs = song.GetObjects().OfType<OutputPortsBlock>().Single();
		var route = RouteToOutputs(song, outputs.GetAuxiliaryPorts(true).First());
		route.SetGainLevel(0.5f);
		var verse = song.AddState("Verse", 1, null, false, false);
		route.SetGainLevel(0.25f);
		var chorus = song.AddState("Chorus", 2, null, false, false);
		typeof(RackDocument).GetMethod("ApplyStateChange", Private).Invoke(song, new object[] { verse, true, false, false, false, null });
		Assert.Equal(0.5f, route.GetGainLevel());

		Reopen(host, file);
		song = host.GetCurrentSong();
		var loaded = song.GetFirstEntryPoint().GetRoutes().OfType<AudioRouteObject>().Single();
		Assert.Equal((0.5f, route.GetTargetName(), route.GetTargetPort()), (loaded.GetGainLevel(), loaded.GetTargetName(), loaded.GetTargetPort()));
		Assert.Equal(RouteStatus.Active, loaded.GetStatus());
		typeof(RackDocument).GetMethod("ApplyStateChange", Private).Invoke(song, new object[] { song.GetStates().Single(s => s.GetName() == "Chorus"), true, false, false, false, null });
		Assert.Equal(0.25f, loaded.GetGainLevel());
	});

	[Fact]
	public void OutputsOfASongThatIsNotActiveFindNoPortSource() => Ui.Run(() =>
	{
		// A song read but never made current has no engine ports, so the outputs' lookup finds nothing.
		var song = new SongProject();
		Assert.Null(song.GetFirstOutput().FindInput("Main Keyboard"));
	});

	[Fact]
	public void InputGainFaderSetsThePortsGainAndIsSavedWithTheSong() => OnNewSong("fader.cantabileSong", (host, file) =>
	{
		var song = host.GetCurrentSong();
		song.CommitModified();
		// The strip of the song's input ports in its routing tree, with its gain fader.
		var strip = new TrackStripView();
		strip.BindTrack(song.GetFirstEntryPoint());
		var fader = (ValueSlider)Field(strip, "_gainSlider");
		fader.ValueChanged(0.5);
		Assert.Equal(0.5f, song.GetFirstEntryPoint().GetInputGain());
		Assert.True(song.IsModifiedFlag());

		Reopen(host, file);
		Assert.Equal(0.5f, host.GetCurrentSong().GetFirstEntryPoint().GetInputGain());
	});

	[Fact]
	public void AudioRouteToALoopBackPortOfTheSongsOutputsFindsTheEnvironmentsInputPort() => OnNewSong("loop.cantabileSong", (host, file) =>
	{
		bool shown = host.ShowLoopBackPorts;
		host.ShowLoopBackPorts = true;
		try
		{
			var song = host.GetCurrentSong();
			var outputs = song.GetObjects().OfType<OutputPortsBlock>().Single();
			// With loop-back ports shown, the song's outputs offer each environment audio input as a target.
			var port = host.GetAudioEngine().AudioInputPorts.First(p => p.Enabled).Name;
			var loop = outputs.GetAuxiliaryPorts(true).Single(p => p != port && p.EndsWith(port));
			Assert.Equal(loop, outputs.GetAuxiliaryLabel(loop));
			Assert.Equal("- " + port, outputs.FormatOutputTitle(loop));
			RouteToOutputs(song, loop);

			Reopen(host, file);
			var loaded = host.GetCurrentSong().GetFirstEntryPoint().GetRoutes().OfType<AudioRouteObject>().Single();
			Assert.Equal((loop, RouteStatus.Active), (loaded.GetTargetPort(), loaded.GetStatus()));
		}
		finally
		{
			host.ShowLoopBackPorts = shown;
		}
	});

	[Fact]
	public void MediaPlayerMidiPortsCommandPastesACopyOfAPort() => Ui.Run(() =>
	{
		AppStart.Shell();
		var player = new MediaPlayerRack();
		player.AddDefaultPorts();
		// The media player's strip in the routing tree (its port commands are shown in the top edition).
		var strip = new TransportPanel();
		strip.Bind(player);
		var error = WhenModal<ControllerSettingsDialog>(dlg =>
		{
			var panel = Field(dlg, "m_panel");
			Select(Field(panel, "allItemsListView"), 0);
			Call(panel, "CopySelectedToClipboard");
			Call(panel, "PasteFromClipboard");
		});
		Assert.True(((IProvideCommandTarget)strip).GetCommandTarget("edit.midiPorts").ExecuteCommand("edit.midiPorts", null));
		Assert.Null(error.Value);
		Assert.Equal(2, player.GetMidiPorts().Select(p => p.Name).Distinct().Count());
	});

	[Fact]
	public void EnvironmentAudioPortsPageKeepsOneDefaultOutputPort() => Ui.Run(() =>
	{
		AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		try
		{
			engine.AudioOutputPorts.Add(new MidiRoutingPlugin { Name = "Monitors", Enabled = true });
			using (var dlg = new ApplicationOptionsDialog(typeof(MidiOptionsPage), false))
			{
				var page = dlg.Pages.OfType<MidiOptionsPage>().Single();
				var panel = Field(page, "_presetHost");
				var list = Field(panel, "_list");
				Select(list, Rows(list).FindIndex(x => x.GetType().Name == "GroupRow" && ((IChannelCollection)Field(x, "<Data>k__BackingField")).Name == "Monitors"));
				// The port's properties dialog, from the page's Edit button.
				var error = WhenModal<ItemPropertiesDialog>(d => ((GuiKit.Forms.CheckBox)Field(d, "_defaultItem")).Checked = true);
				((GuiKit.Forms.Button)Field(panel, "_buttonAdd")).Click();
				Assert.Null(error.Value);
				page.ApplyChanges();
			}
			Assert.Equal("Monitors", engine.AudioOutputPorts.Single(p => p.Default).Name);
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
		}
	});

	[Fact]
	public void MidiPortsPageAddsAPortWithItsAliasesDevicesAndChannels() => Ui.Run(() =>
	{
		AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		try
		{
			string device = MidiSender.GetDeviceNames()[0];
			using (var dlg = new ApplicationOptionsDialog(typeof(MidiClockOptionsPage), false))
			{
				var page = dlg.Pages.OfType<MidiClockOptionsPage>().Single();
				var panel = Field(page, "_channelList");
				// The port's dialog, from the first item of the page's Add menu.
				var error = WhenModal<Dialog>(d =>
				{
					((GuiKit.Forms.TextField)Field(d, "nameField")).Text = " Drums ";
					((GuiKit.Forms.TextField)Field(d, "aliasesField")).Text = "Pads, Kit";
					var devices = (GuiKit.Forms.ListView<string>)Field(d, "documentList");
					devices.SetItemCheck(device, true);
					((GuiKit.Forms.MidiChannelBar)Field(d, "midiChannelBar")).ChannelMask = 0x0201;
				});
				Call(panel, "Add");
				Assert.Null(error.Value);
				page.ApplyChanges();
			}
			var port = engine.MidiInputPorts.Single(p => p.Name == "Drums");
			Assert.Equal((device, 0x0201), (port.GetMidiDevices().Single(), (int)port.GetChannelMask()));
			Assert.Equal(new[] { "Pads", "Kit" }, port.GetAliasList());
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
		}
	});

	[Fact]
	public void EnvironmentAudioPortsPagePastesACopiedPortUnderANewName() => Ui.Run(() =>
	{
		AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		try
		{
			var port = new MidiRouterNode { Name = "Mics", Enabled = true };
			port.GetChannels().AddRange(new[] { new AssignmentMap { Name = "L" }, new AssignmentMap { Name = "R" } });
			engine.AudioInputPorts.Add(port);
			var names = engine.AudioInputPorts.Select(p => p.Name).ToList();
			using (var dlg = new ApplicationOptionsDialog(typeof(MidiOptionsPage), false))
			{
				var page = dlg.Pages.OfType<MidiOptionsPage>().Single();
				var panel = Field(page, "_presetHost");
				var list = Field(panel, "_list");
				Select(list, Rows(list).FindIndex(x => x.GetType().Name == "GroupRow" && ((IChannelCollection)Field(x, "<Data>k__BackingField")).Name == "Mics"));
				// Ctrl+C, Ctrl+V in the page's list.
				Call(panel, "HandleCopy");
				Call(panel, "HandlePaste");
				page.ApplyChanges();
			}
			// The copy gets a name no other port has (made from a hidden format string here).
			var copy = engine.AudioInputPorts.Single(p => !names.Contains(p.Name));
			Assert.Equal(new[] { "L", "R" }, copy.GetChannels().Select(c => c.Name));
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
		}
	});

	[Fact]
	public void MediaPlayerAudioPortsCommandMovesAChannelOfItsPort() => Ui.Run(() =>
	{
		AppStart.Shell();
		var player = new MediaPlayerRack();
		player.AddDefaultPorts();
		var names = player.GetAudioPorts()[0].GetChannels().Select(c => c.Name).ToList();
		var strip = new TransportPanel();
		strip.Bind(player);
		var error = WhenModal<ItemPickerDialog5>(dlg =>
		{
			var panel = Field(dlg, "routingPanel");
			// Rows: the port, then its two channels; the second channel moves up.
			Select(Field(panel, "_list"), 2);
			((GuiKit.Forms.Button)Field(panel, "_buttonUp")).Click();
		});
		Assert.True(((IProvideCommandTarget)strip).GetCommandTarget("edit.audioPorts").ExecuteCommand("edit.audioPorts", null));
		Assert.Null(error.Value);
		var port = player.GetAudioPorts().Single();
		Assert.Equal(new[] { names[1], names[0] }, port.GetChannels().Select(c => c.Name));
		Assert.Same(player, port.GetSettings());
	});

	[Fact]
	public void UnusedConnectionsListAPlugInsUnroutedMidiPort() => OnNewSong("Unused.cantabileSong", (host, file) =>
	{
		var plugin = new PluginHost();
		var port = new MidiFilterPlugin();
		port.SetName("MIDI In");
		plugin.SetMidiPorts(new List<ProjectItem> { port });
		var routing = new RackRouting();
		routing.Objects.Add(plugin);
		host.GetCurrentSong().PasteItems(routing, -1);
		// As the rack editor lists the unused connections of all its plug-ins.
		Assert.Contains(ConnectionCollector.CollectConnections(host.GetCurrentSong(), x => true), x => x.Name == "MIDI In");
	});
}
