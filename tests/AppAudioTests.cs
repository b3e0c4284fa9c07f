using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests;

// Issue 6: engine start/stop, tempo, media playlist and play ranges, recordings, gain curves, profiler
// sessions and port settings, through the program's own classes on the engine stand-in.
public class AppAudioTests
{
	[Fact]
	public void StartAudioWithNoDriverOrNoDeviceReportsAndCleansUp()
	{
		var host = AppStart.Host;
		var engine = host.GetAudioEngine();
		var saved = engine.AudioDriverSpec;
		var errors = new List<string>();
		Action<string> onError = errors.Add;
		host.ErrorReported += onError;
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
			host.ErrorReported -= onError;
			engine.AudioOutputPorts.RemoveAll(x => x == first || x == dup);
			engine.AudioDriverSpec = saved;
		}
	}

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
}
