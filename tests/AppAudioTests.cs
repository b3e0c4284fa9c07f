using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Cantabile.Core;
using GuiKit;
using Xunit;

namespace Tests;

// Engine start/stop, tempo, media playlist and play ranges, recordings, gain curves, profiler
// sessions, port settings, driver and clock pages, the live control bar and the logs, through the
// program's own classes on the engine stand-in.
public class AppAudioTests
{
	[Fact]
	public void StartAudioWithNoDriverOrNoDeviceReportsAndCleansUp() => Ui.Run(() =>
	{
		var host = AppStart.Host;
		var engine = host.GetAudioEngine();
		var saved = engine.AudioDriverSpec;
		var errors = new List<string>();
		// The shell reports errors in a message box: the test takes the reports instead.
		var shown = host.ErrorReported;
		host.ErrorReported = errors.Add;
		MidiRoutingPlugin first = new() { Name = "Out", Enabled = true }, dup = new() { Name = "OUT", Enabled = true };
		engine.AudioOutputPorts.AddRange(new[] { first, dup });
		try
		{
			host.Deactivate();
			// No driver chosen: Start refuses, after disabling the later of two same-named ports.
			engine.AudioDriverSpec = null;
			host.StartAudio();
			Assert.Single(errors);
			Assert.True(first.Enabled && !dup.Enabled);
			// The stand-in opens no device: the engine's open fails, and Start undoes what it built.
			engine.AudioDriverSpec = engine.ListDriverSpecs().First(x => x.GetDeviceType() == AudioDriverHost.Null);
			host.StartAudio();
			Assert.Equal(2, errors.Count);
			Assert.False(engine.IsRunning());
			Assert.Null(engine.GetAudioCore().GetHostPlugin());
			Assert.Null(engine.GetMainGraph());
			// A stopped engine is left stopped by a restart.
			host.RestartAudio();
			Assert.False(engine.IsRunning());
			Assert.Equal(2, errors.Count);
		}
		finally
		{
			host.ErrorReported = shown;
			engine.AudioOutputPorts.RemoveAll(x => x == first || x == dup);
			engine.AudioDriverSpec = saved;
		}
	});

	[Fact]
	public void TapTempoAveragesTapsAndRestartsAfterAPause()
	{
		var tap = new TapTempoEstimator();
		Assert.Equal(120, tap.GetBpm());
		tap.RegisterTap(10);
		Assert.True(tap.IsWithinTapWindow(10.5));
		tap.RegisterTap(10.4);
		Assert.Equal(150, tap.GetBpm(), 6);
		for (int i = 2; i < 8; i++)
			tap.RegisterTap(10 + i * 0.4);
		Assert.Equal(150, tap.GetBpm(), 3);
		// More than two seconds later a new run begins: one tap alone keeps the tempo.
		tap.RegisterTap(20);
		Assert.False(tap.HasEnoughTaps());
		tap.RegisterTap(20.5);
		Assert.Equal(120, tap.GetBpm(), 6);
	}

	[Fact]
	public void SongTempoClampsAndSharedMetronomeSoundsLiveInTheEngine()
	{
		var engine = AppStart.Host.GetAudioEngine();
		(float gain, bool custom) saved = (engine.SoundsGain, engine.Customized);
		try
		{
			Ui.Run(() =>
			{
				var song = new SongProject();
				var metro = song.Metronome;
				int tempoEvents = 0;
				metro.TempoChanged += () => tempoEvents++;
				metro.Tempo = 500;
				metro.Tempo = 400;
				Assert.Equal(300, metro.Tempo);
				Assert.Equal(1, tempoEvents);
				// Shared sounds are the engine's; customised ones are the song's own.
				engine.Customized = false;
				metro.SetSoundsGain(0.25f);
				Assert.Equal(0.25f, engine.SoundsGain);
				metro.SetCustomized(true);
				metro.SetSoundsGain(0.75f);
				Assert.Equal(0.25f, engine.SoundsGain);
				Assert.Equal(0.75f, metro.GetSoundsGain());
			});
		}
		finally
		{
			(engine.SoundsGain, engine.Customized) = saved;
		}
	}

	[Fact]
	public void MediaPlaylistSelectionFollowsAddsWrapsAndReplacedLists()
	{
		// The rack reads the host's defaults when it is made.
		_ = AppStart.Host;
		Ui.Run(() =>
		{
			var rack = new MediaPlayerRack();
			SongSettings File(string name) { var f = new SongSettings(); f.SetTrackName(name); return f; }
			SongSettings a = File("a"), b = File("b"), c = File("c");
			rack.AddFiles(new[] { a, b });
			Assert.Equal(0, rack.SelectedFileIndex);
			// The first added file becomes selected.
			rack.AddFiles(new[] { c });
			Assert.Equal("c", rack.SelectedFileName);
			rack.MoveFileSelection(1);
			Assert.Equal(0, rack.SelectedFileIndex);
			rack.MoveFileSelection(-1);
			Assert.Equal(2, rack.SelectedFileIndex);
			// Replacing the list keeps the selection on the same name, or clears it.
			rack.SetFiles(new List<SongSettings> { c, a });
			Assert.Equal(0, rack.SelectedFileIndex);
			rack.SetFiles(new List<SongSettings> { b });
			Assert.Equal(-1, rack.SelectedFileIndex);
			Assert.Null(rack.CurrentFile());
		});
	}

	[Fact]
	public void PlayRangesKeepNamedRangesAndReloadTheCurrentOne()
	{
		_ = AppStart.Host;
		Ui.Run(() =>
		{
			var rack = new MediaPlayerRack();
			var file = new SongSettings();
			rack.AddFiles(new[] { file });
			// Moving the range with nothing named makes a temporary range; naming keeps it.
			file.SetPositions(100, 200);
			Assert.True(file.GetCurrentPlayRange().Temporary);
			file.SetLoopCount(3);
			file.AddPlayRange("verse");
			var verse = file.GetCurrentPlayRange();
			// Editing a named range goes to a new temporary one, leaving the named range alone.
			file.SetPositions(300, 400);
			Assert.NotSame(verse, file.GetCurrentPlayRange());
			Assert.Equal(2, file.GetPlayRanges().Count);
			file.SetCurrentPlayRange(verse);
			Assert.Single(file.GetPlayRanges());
			Assert.Equal((100L, 200L, 3), (file.GetStartPosition(), file.GetEndPosition(), file.GetLoopCount()));
			// Stepping the rack's entries cycles through "whole file" and the ranges.
			rack.MoveEntrySelection(1);
			Assert.Null(file.GetCurrentPlayRange());
			Assert.Equal(-1L, file.GetEndPosition());
			rack.MoveEntrySelection(-1);
			Assert.Equal("verse", rack.GetEntryName());

			var loaded = Serializer.Deserialize<SongSettings>(Serializer.Serialize(file, SerializeOptions.None), SerializeOptions.None);
			Assert.Equal("verse", loaded.GetCurrentPlayRange().GetName());
			Assert.Equal(200L, loaded.GetCurrentPlayRange().GetEndPosition());
		});
	}

	[Fact]
	public void RecordingsListRenamesPinsAndDeletesTakesOnDisk()
	{
		_ = AppStart.Host;
		var dir = Directory.CreateTempSubdirectory("takes").FullName;
		try
		{
			var recorder = new AutoRecorder { Location = dir };
			File.WriteAllText(Path.Combine(dir, "take1.ant"), "x");
			var take = new SampleEntry { Name = "take1" };
			recorder.GetRecordings().Add(take);
			Assert.Same(recorder, take.GetLibrary());
			int changes = 0;
			recorder.AddItemChangedHandler((i, r) => changes++);
			recorder.RenameRecording(take, "take2");
			Assert.True(File.Exists(Path.Combine(dir, "take2.ant")));
			Assert.Same(take, recorder.FindRecording("TAKE2"));
			recorder.SetRecordingPinned(take, true);
			recorder.SetRecordingPinned(take, true);
			Assert.Equal(2, changes);
			recorder.DeleteRecording(take);
			Assert.Empty(recorder.GetRecordings());
			Assert.Null(take.GetLibrary());
			Assert.Empty(Directory.GetFiles(dir));
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}

	[Fact]
	public void GainCurvesLoadFromTheirDefinitionsAndAreFoundByName()
	{
		var host = AppStart.Host;
		var curves = host.GetGainCurves();
		var curve = Serializer.Deserialize<TimelineRulerConfig>(
			"{\"name\":\"sq\",\"definitions\":{\"arcIn(x)\":\"x*x\",\"arcOut(x)\":\"x/2\"},\"uiKinds\":{}}", SerializeOptions.None);
		Assert.Equal(0.25, curve.CurveFromTime(0.5), 9);
		Assert.Equal(0.5, curve.CurveFromPosition(1.4), 9);
		curves.Insert(0, curve);
		var found = host.FindGainCurve("sq");
		curves.Remove(curve);
		Assert.Same(curve, found);
	}

	[Fact]
	public void ProfilerSessionSavesAndReloads()
	{
		var dir = Directory.CreateTempSubdirectory("audio").FullName;
		try
		{
			var live = new SamplingProfiler(AppStart.Host.GetAudioEngine().GetAudioCore());
			live.SaveCompressed(Path.Combine(dir, "live.profile"));
			using var loaded = new CompressedSongReader(Path.Combine(dir, "live.profile"));
			Assert.Equal((live.GetStartTimestamp(), live.GetFrequency(), live.GetProcessorCount()),
				(loaded.GetStartTimestamp(), loaded.GetFrequency(), loaded.GetProcessorCount()));
			Assert.Empty(loaded.GetHistory());
			// A file of another format is refused.
			File.WriteAllBytes(Path.Combine(dir, "bad.profile"), new byte[] { 1, 2, 3 });
			Assert.ThrowsAny<Exception>(() => new CompressedSongReader(Path.Combine(dir, "bad.profile")));
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}

	// Records the samples the capture posts, without running the handler.
	sealed class PostedSamples : System.Threading.SynchronizationContext
	{
		public readonly List<SamplingProfiler.SampleRecord> Samples = new List<SamplingProfiler.SampleRecord>();
		public override void Post(System.Threading.SendOrPostCallback d, object state) => Samples.Add((SamplingProfiler.SampleRecord)state);
	}

	[Fact]
	public unsafe void ProfilerSampleIsNotChangedAfterItIsPosted()
	{
		var profiler = new SamplingProfiler(AppStart.Host.GetAudioEngine().GetAudioCore());
		var posted = new PostedSamples();
		typeof(SamplingProfiler).GetField("_synchronizationContext", AppRoutingTests.Private).SetValue(profiler, posted);
		// A scope begun in the first sample ends after the next cycle has opened a second sample 2 s later.
		var events = new[]
		{
			new RawEvent { Kind = EventKind.Context, Value = (IntPtr)1 },
			new RawEvent { Kind = EventKind.CycleStart, Ticks = 0, Value = (IntPtr)0 },
			new RawEvent { Kind = EventKind.BeginScope, Ticks = 10, Value = (IntPtr)2 },
			new RawEvent { Kind = EventKind.CycleStart, Ticks = 100, Value = (IntPtr)2000 },
			new RawEvent { Kind = EventKind.EndScope, Ticks = 150, Value = (IntPtr)2 },
		};
		fixed (RawEvent* p = events)
			typeof(SamplingProfiler).GetMethod("ProcessEvents", AppRoutingTests.Private).Invoke(profiler, new object[] { System.Reflection.Pointer.Box(p, typeof(RawEvent*)), events.Length });
		var scope = Assert.Single(Assert.Single(posted.Samples).Children);
		Assert.Equal(0u, scope.Count);
	}

	[Fact]
	public void PortLayoutsAndDriverSettingsRoundTripThroughSettings()
	{
		var engine = AppStart.Host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		var port = new MidiRouterNode { Name = "Mics", Enabled = true };
		port.GetChannels().AddRange(new[] { new AssignmentMap { Name = "L" }, new AssignmentMap { Name = "R" } });
		port.SetGain(0.5f);
		engine.AudioInputPorts.Add(port);
		engine.SetDriverSettings(new AudioDevice(AudioDriverHost.Asio, "id", "Card"), new AudioConfig { SampleRate = 48000, BufferSize = 256 });
		string after = Serializer.Serialize(engine, SerializeOptions.None);
		try
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
			Assert.DoesNotContain(engine.AudioInputPorts, p => p.Name == "Mics");
			Serializer.Deserialize(after, engine, SerializeOptions.None);
			var back = engine.AudioInputPorts.Single(p => p.Name == "Mics");
			Assert.NotSame(port, back);
			Assert.Equal(new[] { "L", "R" }, back.GetChannels().Select(c => c.Name));
			Assert.Equal(0.5f, back.GetGain());
			Assert.Equal(256, engine.GetDriverSettings(new AudioDevice(AudioDriverHost.Asio, "id", "Card")).BufferSize);
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
		}
	}

	// The engine's default MIDI input port: named after its one device (a hidden string).
	static bool IsDefaultMidiInput(MidiInputTrack p) => p.GetMidiDevices().SequenceEqual(new[] { p.Name });

	// Ticks the check box of a row of a native list view, as a click on it does.
	static void Tick(GuiKit.Forms.View list, int row)
	{
		var item = new int[24];
		item[3] = 2 << 12;      // state: the "checked" state image
		item[4] = 0xF000;       // stateMask: LVIS_STATEIMAGEMASK
		var p = Marshal.AllocHGlobal(item.Length * 4);
		Marshal.Copy(item, 0, p, item.Length);
		list.SendMessage(0x102B /* LVM_SETITEMSTATE */, (IntPtr)row, p);
		Marshal.FreeHGlobal(p);
	}

	[Fact]
	public void FirstStartGetsTheDefaultDriverAndPorts() => Ui.Run(() =>
	{
		AppStart.Shell();
		var host = AppStart.Host;
		var engine = host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		var spec = engine.AudioDriverSpec;
		try
		{
			// A first run has no driver and no ports: loading the settings fills them in.
			engine.AudioDriverSpec = null;
			engine.AudioInputPorts.Clear(); engine.AudioOutputPorts.Clear();
			engine.MidiInputPorts.Clear(); engine.MidiOutputPorts.Clear();
			host.LoadSettings();
			Assert.Equal("standin", engine.AudioDriverSpec.GetId());
			Assert.Single(engine.AudioInputPorts);
			Assert.Contains(engine.AudioOutputPorts, p => p.Default);
			var keys = engine.MidiInputPorts.Single(IsDefaultMidiInput);
			Assert.Contains(engine.MidiOutputPorts, p => p.Name == keys.Name);
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
			engine.AudioDriverSpec = spec;
		}
	});

	[Fact]
	public void AudioPageSavesTheChosenDriverWithItsRateAndBufferSize() => Ui.Run(() =>
	{
		AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		var spec = engine.AudioDriverSpec;
		engine.AudioDriverSpec = engine.ListDriverSpecs().First(x => x.GetDeviceType() == AudioDriverHost.Null);
		try
		{
			using (var dlg = new ApplicationOptionsDialog(typeof(AudioSettingsPage), false))
			{
				var page = dlg.Pages.OfType<AudioSettingsPage>().Single();
				var menu = page.View.AllSubViews().OfType<GuiKit.Forms.Button>().Single(b => b.PopupMenu != null).PopupMenu;
				var device = menu.Items.OfType<MenuItem>().Single(m => ((AudioDevice)m.Tag).GetId() == "standin");
				device.Clicked(device);
				Assert.True(device.Checked);
				page.ApplyChanges();
			}
			Assert.Equal("standin", engine.AudioDriverSpec.GetId());
			// The stand-in's driver offers 44100/48000 and 128/256/512: the page settles on 44100 and 256.
			var config = engine.GetDriverSettings(engine.AudioDriverSpec);
			Assert.Equal((44100, 256), (config.SampleRate, config.BufferSize));
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
			engine.AudioDriverSpec = spec;
		}
	});

	[Fact]
	public void MultiDriverOpensTheDevicesTickedInItsDialog() => Ui.Run(() =>
	{
		AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		var both = new AudioDriverSetup { Name = "Both" };
		engine.MultiDriverConfigs.Add(both);
		try
		{
			// The audio page's control-panel button opens this dialog for a multi driver.
			using (var dlg = new DeviceSettingsDialog(both))
			{
				Tick(((GuiKit.Forms.View)dlg.Content).AllSubViews().OfType<GuiKit.Forms.ListView<AudioDriverSetup.SubDriverEntry>>().Single(), 0);
				dlg.ApplyChanges();
			}
			Assert.Equal("standin", both.SubDrivers.Single(d => d.Enabled).Driver.GetId());
			var session = engine.CreateDriverInstance(engine.ListDriverSpecs().Single(x => x.GetDeviceType() == AudioDriverHost.Multi));
			Assert.Single(((MultiControllerBinding)session).GetItems());
			session.Dispose();
		}
		finally
		{
			engine.MultiDriverConfigs.Remove(both);
		}
	});

	[Fact]
	public void ClockPageSavesTheClockInputAndSensitivity() => Ui.Run(() =>
	{
		AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		string before = Serializer.Serialize(engine, SerializeOptions.None);
		try
		{
			engine.MidiInputClockDevices.Clear();
			using (var dlg = new ApplicationOptionsDialog(typeof(MidiClockOptionsPage), false))
			{
				var page = dlg.Pages.OfType<MidiClockOptionsPage>().Single();
				var views = page.View.AllSubViews().ToList();
				// The first row is the first MIDI input device (the on-screen keyboard's).
				Tick(views.Single(v => v.GetType().IsGenericType && v.GetType().GetGenericArguments()[0].DeclaringType == typeof(MidiClockOptionsPage)), 0);
				views.OfType<GuiKit.Forms.ComboBox<MidiClockSensitivity>>().Single().SelectedItem = MidiClockSensitivity.Stable;
				page.ApplyChanges();
			}
			Assert.Equal(new[] { MidiSender.GetDeviceNames()[0] }, engine.MidiInputClockDevices);
			Assert.Equal(MidiClockSensitivity.Stable, engine.MidiClockSensitivity);
		}
		finally
		{
			Serializer.Deserialize(before, engine, SerializeOptions.None);
		}
	});

	[Fact]
	public void LiveControlBarButtonSendsItsControllerThroughTheDefaultMidiInput() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		engine.EnsureDefaultMidiInput();
		var port = engine.MidiInputPorts.First(IsDefaultMidiInput);
		var heard = new List<MidiMessage>();
		var monitor = new EndpointNode();
		monitor.SetHandler(heard.Add);
		monitor.SetTarget(port.GetInputBindings());
		// The engine's start attaches its MIDI inputs, a sender per device; the stand-in opens no
		// device, so the default input is attached the way Start does it.
		port.Attach(engine, null);
		try
		{
			var bar = ((WorkspaceLayout)shell.Content).GetMeterPanel();
			var button = bar.AllSubViews(false).OfType<CustomButtonsPanel.CustomButton>().First(b => b.MidiController == 16);
			var key = button.AllSubViews(false).OfType<GuiKit.Composited.Button>().First();
			// A momentary button sends its maximum on press and its minimum on release.
			key.StatePressed = true;
			key.StatePressed = false;
			Assert.Equal(new[] { (0xB0, 16, 127), (0xB0, 16, 0) }, heard.Select(m => ((int)m.status, (int)m.data1, (int)m.data2)));
		}
		finally
		{
			port.Detach();
			monitor.Dispose();
		}
	});

	[Fact]
	public void MidiLogWindowListsTheEventsOfItsSourceUntilClosed() => Ui.Run(() =>
	{
		AppStart.Shell();
		// A plug-in's MIDI input port, as the track tree's "view.midiMonitor" hands it to the log.
		var source = new MidiFilterPlugin();
		LogDialog.OpenOrFocus(source);
		var dlg = Window.AllWindows.OfType<LogDialog>().Single();
		var log = ((GuiKit.Forms.View)dlg.Content).AllSubViews().OfType<GuiKit.Forms.LogView<MidiMessage>>().Single();
		Func<int> lines = () => log.SendMessage(0x018B /* LB_GETCOUNT */, IntPtr.Zero, IntPtr.Zero).ToInt32();
		var router = AppStart.Host.GetAudioEngine().GetMidiRouter();
		router.Send(MidiMessage.CreateNoteOn(0, 60, 100, 0));
		router.Send(MidiMessage.CreateNoteOff(0, 60, 0));
		bool listed = Ui.Pump(() => lines() == 2);
		dlg.Close();
		Assert.True(listed);
	});

	[Fact]
	public void DebugLogGoesToTheLogFileOfTheDataFolder()
	{
		var host = AppStart.Host;
		DebugLog.Info("audio test line");
		string text;
		using (var file = new FileStream(Path.Combine(host.GetDataFolder(), "FileManagerErrorLog.txt"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			text = new StreamReader(file).ReadToEnd();
		// The start writes its application info first.
		// Compared ordinally: a culture-aware search of a log that has grown over many runs takes minutes.
		Assert.Contains("Application Info:", text, StringComparison.Ordinal);
		Assert.EndsWith("audio test line\r\n", text, StringComparison.Ordinal);
	}

	[Fact]
	public void ClockGeneratorGridFollowsTheSongsTimeSignature()
	{
		_ = AppStart.Host;
		Ui.Run(() =>
		{
			// As a song builds its clock sync in the editions that have it.
			var song = new SongProject();
			var sync = new MetronomeSync(song);
			song.Metronome.TimeSignature = new TimeSignature2(3, 8);
			var clock = (ClockSyncDevice)AppRoutingTests.Field(sync, "_myClockGenerator");
			Assert.Equal((3, 8), (clock.GetGridColumns(), clock.GetGridRows()));
		});
	}

	[Fact]
	public void DisposedChainGivesUpItsNativeHandleSoTheFinalizerCannotFreeItAgain()
	{
		var _ = AppStart.Host;
		var chain = new PluginChain(new SamplingProfiler.NamedTarget("chain", 0));
		chain.Dispose();
		Assert.Equal(IntPtr.Zero, chain.GetHandle());
	}
}
