using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GuiKit;
using Xunit;
using static Tests.AppRoutingTests;

namespace Tests;

// The media player's playlist editor, the recordings panel, the profiler window, the quick controller
// and the current song's transpose window, through the program's own classes with no running engine.
public class AppMediaTests
{
	// A command as the rack area (the song's RackEditorView) runs it from its menus, showing the current song.
	static void RackCommand(string command)
	{
		AppStart.Shell().GetSongFollower().ShowSong(AppStart.Host.GetCurrentSong());
		var workspace = (WorkspaceLayout)typeof(AppHost).GetMethod("GetWorkspace", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AppStart.Shell(), null);
		Assert.True(workspace.GetSidebarPanel().GetCommandTarget(command).ExecuteCommand(command, null));
	}

	static SongSettings MediaFile(string name) { var f = new SongSettings(); f.SetTrackName(name); return f; }

	// Runs body on the UI thread with a new song in the shell; a new song replaces it afterwards.
	static void OnNewSong(Action<HostController> body) => Ui.Run(() =>
	{
		AppStart.Shell();
		var host = AppStart.Host;
		host.NewSong();
		try
		{
			body(host);
		}
		finally
		{
			host.NewSong();
		}
	});

	[Fact]
	public void PlaylistEditorCommitsItsCopyOnlyWithUniqueNames() => OnNewSong(host =>
	{
		RackCommand("insert.mediaPlayer");
		var player = host.GetCurrentSong().GetObjects().OfType<MediaPlayerRack>().Single();
		player.AddFiles(new[] { MediaFile("a"), MediaFile("b") });
		// Unlicensed, the player row's edit.showEditor stops at the edition check: the test starts behind it
		// with the dialog that command opens.
		using var dlg = new MediaPlaylistDialog(player);
		var list = ((GuiKit.Forms.View)dlg.Content).AllSubViews().OfType<GuiKit.Forms.ListView<SongSettings>>().Single();
		list.Items.Add(MediaFile("a"));
		Assert.ThrowsAny<Exception>(() => dlg.ApplyChanges());
		Assert.Equal(2, player.FileCount);
		list.Items[2].SetTrackName("c");
		list.Items.RemoveAt(0);
		dlg.ApplyChanges();
		Assert.Equal(new[] { "b", "c" }, player.GetFiles().Select(f => f.GetTrackName()));
	});

	[Fact]
	public void RecordingsPanelDeletesUnpinnedTakesAndClearsTheList() => Ui.Run(() =>
	{
		AppStart.Shell();
		var recorder = AppStart.Host.GetAutosaveService();
		string saved = recorder.Location, dir = Directory.CreateTempSubdirectory("takes").FullName;
		SampleEntry kept = new() { Name = "kept", Pinned = true }, loose = new() { Name = "loose" };
		try
		{
			recorder.Location = dir;
			File.WriteAllText(Path.Combine(dir, "kept.ant"), "x");
			File.WriteAllText(Path.Combine(dir, "loose.ant"), "x");
			recorder.GetRecordings().AddRange(new[] { kept, loose });
			// The recordings tab needs the LivePlus edition: the test starts behind the check with its panel.
			IProvideCommandTarget panel = new RecordingListView();
			Func<string, bool> run = id => panel.GetCommandTarget(id).ExecuteCommand(id, null);
			Assert.True(run("recordings|edit.deleteUnpinned"));
			Assert.Equal(new[] { kept }, recorder.GetRecordings());
			Assert.Equal(new[] { "kept.ant" }, Directory.GetFiles(dir).Select(Path.GetFileName));
			Assert.Equal(CommandState.Disabled, panel.GetCommandTarget("x").GetCommandState("recordings|edit.deleteUnpinned"));
			Assert.True(run("recordings|edit.clearList"));
			Assert.Empty(recorder.GetRecordings());
			// Clearing the list leaves the takes on disk.
			Assert.Single(Directory.GetFiles(dir));
		}
		finally
		{
			recorder.GetRecordings().RemoveAll(x => x == kept || x == loose);
			recorder.Location = saved;
			Directory.Delete(dir, true);
		}
	});

	[Fact]
	public void RecordButtonTogglesAutoRecordFromItsMenuAndStartsNothingUnlicensed() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var recorder = AppStart.Host.GetAutosaveService();
		var record = ((WorkspaceLayout)shell.Content).GetTrackList().AllSubViews(false).OfType<CommandButton>().Single(b => b.label == RecorderBindings.DisplayName);
		bool auto = recorder.EnableAutoRecord;
		int changes = 0;
		Action changed = () => changes++;
		recorder.AddAutoRecordChangedHandler(changed);
		try
		{
			// The button's context menu item runs its command through the shell.
			Assert.True(shell.GetCommandDispatcher().ExecuteCommand("Recorder.ToggleAutoRecord", null));
			Assert.Equal((!auto, 1), (recorder.EnableAutoRecord, changes));
			// A click asks the recorder (the command is handled); without the Recording edition it starts nothing.
			record.OnClick();
			Assert.NotEqual((CommandState)0, shell.GetCommandDispatcher().GetCommandState("Recorder.Record"));
			Assert.False(recorder.IsRecording());
		}
		finally
		{
			recorder.RemoveAutoRecordChangedHandler(changed);
			recorder.EnableAutoRecord = auto;
		}
	});

	[Fact]
	public void ProfilerWindowIsSinglePausesItsLiveSessionAndClosesForGood() => Ui.Run(() =>
	{
		AppStart.Shell();
		ProfilerWindow.ShowWindow();
		ProfilerWindow.ShowWindow();
		var window = Window.AllWindows.OfType<ProfilerWindow>().Single();
		try
		{
			var live = Assert.IsType<SnapshotProxy>(window.GetSession());
			var target = window.GetCommandTarget();
			Assert.True(target.ExecuteCommand("profilerWindow.paused", null));
			Assert.True(live.IsFrozen());
			Assert.Equal(CommandState.Checked, target.GetCommandState("profilerWindow.paused"));
			// Closing lets go of the session; a later opening builds a new window on a new live session.
			target.ExecuteCommand("profilerWindow.close", null);
			Assert.False(window.Visible);
			Assert.Null(window.GetSession());
			ProfilerWindow.ShowWindow();
			var again = Window.AllWindows.OfType<ProfilerWindow>().Single(w => w.Visible);
			Assert.NotSame(window, again);
			Assert.False(((SnapshotProxy)again.GetSession()).IsFrozen());
		}
		finally
		{
			ProfilerWindow.CloseWindow();
			foreach (var w in Window.AllWindows.OfType<ProfilerWindow>())
				w.Dispose();
		}
	});

	[Fact]
	public void QuickControllerSetsItsChannelAndReportsThatNoPortTakesTestMidi() => Ui.Run(() =>
	{
		var qc = AppStart.Shell().QuickController;
		var engine = AppStart.Host.GetAudioEngine();
		var log = new List<(string, LogLevel)>();
		Action<string, LogLevel> heard = (m, l) => log.Add((m, l));
		engine.AddLogHandler(heard);
		// Unlicensed, typing stops at the quick controller's edition check: the test starts behind it with the
		// typed text in place.
		var typed = typeof(QuickController).GetField("_currentValue", BindingFlags.NonPublic | BindingFlags.Instance);
		int channel = qc.GetMidiChannel();
		try
		{
			typed.SetValue(qc, "5");
			qc.RunCommand(QuickController.Command.SetMidiChannel);
			Assert.Equal(4, qc.GetMidiChannel());
			Assert.Equal(LogLevel.Notice, log.Single().Item2);
			// The engine is not running, so no MIDI sender is found: a note is refused with an error.
			typed.SetValue(qc, "60");
			qc.RunCommand(QuickController.Command.SendNoteOn);
			Assert.Equal((ExeResources.NoActualMidiPort, LogLevel.Error), log.Last());
		}
		finally
		{
			engine.RemoveLogHandler(heard);
			typed.SetValue(qc, string.Empty);
			qc.SetMidiChannel2(channel);
		}
	});

	[Fact]
	public void SongTransposeButtonOpensTheTransposeWindowOfTheCurrentSong() => OnNewSong(host =>
	{
		var song = host.GetCurrentSong();
		try
		{
			// The song's input-ports row, as the track tree makes it; its transpose button runs this.
			var row = new TrackStripView();
			row.BindTrack(song.GetFirstEntryPoint());
			row.ExecuteTrackCommand();
			var dlg = Window.AllWindows.OfType<TransposeDialog>().Single();
			var field = ((GuiKit.Forms.View)dlg.Content).AllSubViews().OfType<IntegerSpinnerField>().Single();
			field.OnSpinnerClick(1);
			Assert.Equal(1, song.GetFirstEntryPoint().Transpose);
			song.GetFirstEntryPoint().Transpose = -3;
			Assert.Equal(-3, field.GetIntValue());
		}
		finally
		{
			TransposeDialog.CloseShared();
		}
	});

	[Fact]
	public void SongGainAndTransposePointsWriteTheCurrentSongAndNotifyItsChanges() => OnNewSong(host =>
	{
		// The song's gain and transpose binding source, as HostController lists it among its built-in sources.
		var points = new TransposeController(host);
		var notified = new List<int>();
		points.Updater.KeyNotified += notified.Add;
		const int OutputGain = 0, InputGain = 1, NextOctave = 6, Transpose = 8;
		points.SetBindingValue(InputGain, 0.5f, 0, 0);
		points.SetBindingValue(OutputGain, 0.25f, 0, 0);
		points.SetBindingValue(Transpose, 4.6f, 0, 0);
		points.SetBindingValue(NextOctave, 1, 0, 0);
		var song = host.GetCurrentSong();
		Assert.Equal((0.5f, 0.25f, 12), (song.GetFirstEntryPoint().GetInputGain(), song.GetFirstOutput().GetOutputGain(), song.GetFirstEntryPoint().Transpose));
		Assert.Equal(12f, points.GetBindingValue(Transpose));
		Assert.Equal(new[] { InputGain, OutputGain, Transpose, Transpose }, notified);
	});

	[Fact]
	public void TimelineFollowsTheSelectedPlayerAndItsLoopCountDialogSetsTheFilesCount() => OnNewSong(host =>
	{
		var shell = AppStart.Shell();
		var timeline = ((WorkspaceLayout)shell.Content).GetLevelsPanel();
		try
		{
			RackCommand("insert.mediaPlayer");
			var player = host.GetCurrentSong().GetObjects().OfType<MediaPlayerRack>().Single();
			var file = MediaFile("a");
			player.AddFiles(new[] { file });
			// Selecting the player (as the rack's rows do) makes it the timeline's player and its drop target.
			shell.SetActiveObject(player);
			Assert.Same(player, ((FileDropHandler)Field(timeline, "_dragHandler")).GetDropTarget());
			// The loop label's last entry opens the loop-count dialog seeded with the file's count.
			int seeded = -1;
			var error = WhenModal<IntegerDialog>(d =>
			{
				var field = (GuiKit.Forms.IntegerField)Field(d, "valueField");
				seeded = field.Value;
				field.Value = 4;
			});
			typeof(TimelineView2).GetMethod("OnLoopModeSelected", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(timeline, new object[] { 17 });
			Assert.Null(error.Value);
			Assert.Equal((1, 4), (seeded, file.GetLoopCount()));
		}
		finally
		{
			shell.SetActiveObject(null);
		}
	});

	[Fact]
	public void ChannelRouteDialogGivesANewRouteThePlayersFirstPortAndChannelAndItsMixLevel() => Ui.Run(() =>
	{
		AppStart.Shell();
		var player = new MediaPlayerRack();
		player.AddDefaultPorts();
		var port = player.GetAudioPorts()[0];
		var route = new ChannelRoute();
		// The per-file settings dialog opens this for an audio file (a file it could not recognise: see GetFileKind);
		// the test starts with the stream it opens.
		using var stream = new AudioStreamHost("take.wav");
		using var dlg = new ChannelSettingsDialog2(player, stream, route);
		((GuiKit.Forms.TextField)Field(dlg, "mixLevel")).Text = "50";
		((GuiKit.Forms.ComboBox<Cantabile.PanPlacement>)Field(dlg, "panPlacement")).SelectedItem = Cantabile.PanPlacement.LeftPan;
		dlg.ApplyChanges();
		Assert.Equal((port.Name, port.GetChannels()[0].Name, 0.5f, Cantabile.PanPlacement.LeftPan), (route.PortName, route.PortChannel, route.MixLevel, route.PanPlacement));
	});

	[Fact]
	public void PerFileSettingsGainFieldStepsInDecibelsAndAnUnrecognisedFileIsRefused() => Ui.Run(() =>
	{
		AppStart.Shell();
		var player = new MediaPlayerRack();
		var file = MediaFile("a");
		file.SetFilePath("a.wav");
		player.AddFiles(new[] { file });
		var strip = new TransportPanel();
		strip.Bind(player);
		string stepped = null, fromSilence = null;
		var error = WhenModal<RecorderSettingsDialog>(d =>
		{
			var gain = (GainSpinnerField)Field(d, "_gainSpinner");
			gain.OnSpinnerClick(1);
			stepped = gain.Text;
			gain.SetValue(0);
			gain.OnSpinnerClick(1);
			fromSilence = gain.Text;
		});
		// The strip's "edit.preset" (its state needs the top edition; the command itself runs).
		Assert.True(((IProvideCommandTarget)strip).GetCommandTarget("edit.preset").ExecuteCommand("edit.preset", null));
		Assert.Equal(DecibelConverter.FormatDecibels(0.1, null), stepped);
		Assert.Equal(DecibelConverter.FormatDecibels(-50, null), fromSilence);
		// No file's extension matches the hidden extension lists, so OK is refused and the file is kept.
		Assert.IsType<ValidationError>(error.Value);
		Assert.Same(file, player.CurrentFile());
	});

	[Fact]
	public void TypedFileNumberSelectsThatFileAndOnePastTheLastIsRefused() => Ui.Run(() =>
	{
		AppStart.Shell();
		var player = new MediaPlayerRack();
		player.AddFiles(new[] { MediaFile("a"), MediaFile("b") });
		var strip = new TransportPanel();
		strip.Bind(player);
		var button = (MenuButton)Field(strip, "fileButton");
		Assert.True(button.AcceptTypedText("2"));
		Assert.Equal(1, player.GetSelectedIndex());
		Assert.Throws<FormatException>(() => button.AcceptTypedText("3"));
		Assert.Equal(1, player.GetSelectedIndex());
	});

	[Fact]
	public void TransportRangeOfABindingIsWrittenAsItsListenerReadsIt() => Ui.Run(() =>
	{
		AppStart.Shell();
		// The transport's binding source is listed only with the Bindings edition: the test starts behind that
		// check with the range dialog that the binding row's source parameter opens, and the source's listener.
		IKeystrokeBinding transport = new TransportBindings(AppStart.Host);
		var listener = new ParameterBinding();
		var error = WhenModal<SettingsDialog>(d =>
		{
			((ParsingTextField)Field(d, "startField")).Text = "0:00:02.00";
			((ParsingTextField)Field(d, "endField")).Text = "0:00:04.00";
		});
		using var dlg = new SettingsDialog(LoopRange.Parse(null));
		Assert.True(dlg.DoModal());
		Assert.Null(error.Value);
		try
		{
			// "In range" (15) reads the parameter back; an unreadable one adds no subscription.
			transport.AddListener(15, dlg.GetSettings().Format(), listener);
			var subscription = ((System.Collections.IList)Field(transport, "_subscriptions")).Cast<object>().Single();
			var range = (LoopRange)subscription.GetType().GetField("range").GetValue(subscription);
			Assert.Equal((2.0, 4.0), (range.Start.number, range.End.number));
		}
		finally
		{
			transport.RemoveListener(listener);
		}
	});

	[Fact]
	public void MediaPlayerByIndexSourceReachesTheCurrentSongsPlayerOfThatIndex() => OnNewSong(host =>
	{
		// One player only: a second one would get the same name (its number format is a hidden string) and the
		// insert would never return.
		RackCommand("insert.mediaPlayer");
		var player = host.GetCurrentSong().GetObjects().OfType<MediaPlayerRack>().Single();
		player.AddFiles(new[] { MediaFile("a"), MediaFile("b") });
		// "Media players by index" is listed among the built-in sources only with the Bindings edition: the
		// test starts behind that check with the source's points for (song, first player) and (song, second).
		IBindingSource byIndex = new MidiChannelDescriptor(host);
		var first = (IBindingTarget)byIndex.ResolveBindingPoints(new[] { 0, 0 });
		var second = (IBindingTarget)byIndex.ResolveBindingPoints(new[] { 0, 1 });
		const int FileIndex = 14;
		second.SetBindingValue(FileIndex, 1, 0, 0);
		Assert.Equal(0, player.SelectedFileIndex);
		first.SetBindingValue(FileIndex, 1, 0, 0);
		Assert.Equal(1, player.SelectedFileIndex);
		// It looks the player up on each use: in a new song with no player the value is dropped.
		host.NewSong();
		first.SetBindingValue(FileIndex, 0, 0, 0);
		Assert.Equal(1, player.SelectedFileIndex);
	});

	[Fact]
	public void EditingAFileAddedToAPlayerMarksTheSongModified() => OnNewSong(host =>
	{
		RackCommand("insert.mediaPlayer");
		var song = host.GetCurrentSong();
		var player = song.GetObjects().OfType<MediaPlayerRack>().Single();
		var file = MediaFile("a");
		player.AddFiles(new[] { file });
		song.CommitModified();
		file.SetLoopCount(3);
		Assert.True(song.IsModifiedFlag());
	});

	// The first media player's file and the session's media file, as a display shows them before any song is open
	// or once the song is closed.
	[Fact]
	public void MediaFileVariablesAreEmptyWithNoSongLoaded() => Ui.Run(() =>
	{
		var host = AppStart.Host;
		host.CloseCurrentSong();
		foreach (var id in new[] { -1952066301, -1952066138 })
		{
			Assert.True(((DynamicBinderBase)host.GetAudioEngine().GetVariables()).TryGetChildValue(StringTable2.Get(id), out var file));
			Assert.Null(((IBindingNotifier)file).GetNotifierValue());
		}
	});
}
