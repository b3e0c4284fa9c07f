using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile.Core;
using GuiKit;
using Xunit;

namespace Tests;

// The running engine on the stand-in's own driver: start, restart and stop with a song loaded; the transport
// strip, the metronome and the song's tempo while it runs.
public class AppEngineTests
{
	// Runs the body on the UI thread with a new song and the engine started on the stand-in's driver; then stops the
	// engine and puts the driver, the error sink and (when there was none) the absence of a song back as found.
	static void Running(Action<HostController, MetronomeSettings> body, int errorsReported = 0) => Ui.Run(() =>
	{
		AppStart.Shell();
		var host = AppStart.Host;
		var engine = host.GetAudioEngine();
		var saved = engine.AudioDriverSpec;
		var errors = new List<string>();
		var shown = host.ErrorReported;
		host.ErrorReported = errors.Add;
		bool hadSong = host.GetCurrentSong() != null;
		try
		{
			host.Deactivate();
			host.NewSong();
			engine.AudioDriverSpec = engine.ListDriverSpecs().First(x => x.GetId() == "standin");
			host.StartAudio();
			Assert.True(engine.IsRunning());
			body(host, engine);
			Assert.Equal(errorsReported, errors.Count);
		}
		finally
		{
			host.Deactivate();
			if (!hadSong)
				host.CloseCurrentSong();
			host.ErrorReported = shown;
			engine.AudioDriverSpec = saved;
		}
	});

	[Fact]
	public void EngineRunsWithASongThroughRestartAndSongSwitchUntilDeactivated() => Running((host, engine) =>
	{
		// The song's activation sets the engine's clock source; the engine keeps running.
		var core = engine.GetAudioCore();
		var session = core.GetHostPlugin();
		Assert.Equal((double)session.GetBufferSize() / session.GetSampleRate(), core.GetTotalCapacity(), 9);
		host.RestartAudio();
		Assert.True(engine.IsRunning());
		Assert.NotSame(session, core.GetHostPlugin());
		host.NewSong();
		Assert.True(engine.IsRunning());
		// Deactivating takes the song's routes off the engine's ports before the engine stops.
		host.Deactivate();
		Assert.False(engine.IsRunning());
		Assert.Null(engine.GetMainGraph());
		Assert.Equal(0, core.GetTotalCapacity());
	});

	[Fact]
	public void TransportStripPlaysPausesAndStopsTheSongsTransport() => Running((host, engine) =>
	{
		var strip = ((WorkspaceLayout)AppStart.Shell().Content).GetTrackList();
		CommandButton Button(string id) => strip.AllSubViews(false).OfType<CommandButton>().Single(b => b.AutomationId == id);
		// A new song's transport is its metronome's, attached to the running engine.
		var transport = engine.GetTransport();
		Assert.False(Button("play").StateDisabled);
		Button("play").OnClick();
		Assert.Equal(TransportState.Playing, transport.GetTransportState());
		Assert.True(Button("play").StateChecked);
		Button("pause").OnClick();
		Assert.Equal(TransportState.Paused, transport.GetTransportState());
		Assert.True(Button("pause").StateChecked && !Button("play").StateChecked);
		Button("stop").OnClick();
		Assert.Equal(TransportState.Stopped, transport.GetTransportState());
		Assert.False(Button("pause").StateChecked);
	});

	[Fact]
	public void StripMetronomeRunsOnlyWhileItsSoundsAreOnAndTheTransportPlays() => Running((host, engine) =>
	{
		var strip = ((WorkspaceLayout)AppStart.Shell().Content).GetTrackList();
		CommandButton Button(string id) => strip.AllSubViews(false).OfType<CommandButton>().Single(b => b.AutomationId == id);
		var metronome = Button("toggleMetronome");
		var sounds = host.GetCurrentSong().Metronome;
		// The sounds flag is a shared setting: it is put back as found.
		bool was = sounds.GetSoundsEnabled();
		sounds.SetSoundsEnabled(false);
		var idle = metronome.Image;
		try
		{
			Button("play").OnClick();
			Assert.Same(idle, metronome.Image);
			Button("stop").OnClick();
			// The button turns the song's metronome sounds on; playing, the metronome runs.
			metronome.OnClick();
			Assert.True(sounds.GetSoundsEnabled());
			Button("play").OnClick();
			Assert.True(engine.IsMetronomeEnabled() && metronome.StateChecked);
			Assert.NotSame(idle, metronome.Image);
			Button("stop").OnClick();
			Assert.Same(idle, metronome.Image);
		}
		finally
		{
			sounds.SetSoundsEnabled(was);
		}
	});

	[Fact]
	public void SongTempoAndTimeSignatureReachTheRunningTransportsTimeline() => Running((host, engine) =>
	{
		// The engine's timeline (what the transport binding points and the remote transport route follow).
		var timeline = engine.GetTimeline();
		int tempoChanges = 0, signatureChanges = 0;
		Action tempo = () => tempoChanges++, signature = () => signatureChanges++;
		timeline.AddTempoChanged(tempo);
		timeline.AddTimeSignatureChanged(signature);
		try
		{
			var metronome = host.GetCurrentSong().Metronome;
			metronome.Tempo = 90;
			metronome.TimeSignature = new TimeSignature2(3, 4);
			var info = engine.GetTransport().GetTimeSignature();
			Assert.Equal((90.0, 3, 4), (info.Tempo, info.Numerator, info.Denominator));
			Assert.Equal((1, 1), (tempoChanges, signatureChanges));
		}
		finally
		{
			timeline.RemoveTempoChanged(tempo);
			timeline.RemoveTimeSignatureChanged(signature);
		}
	});

	[Fact]
	public void DriverChangeRestartsTheEngineOnlyWhenTheLastSuspensionEnds() => Running((host, engine) =>
	{
		// The callback that the session hands the driver; the stand-in's driver never calls it.
		var session = engine.GetAudioCore().GetHostPlugin();
		var changed = (Action)typeof(AudioSession).GetField("nativeCallback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(session);
		host.SetSuspended(true);
		host.SetSuspended(true);
		changed();
		changed();
		host.SetSuspended(false);
		Assert.True(engine.IsRunning());
		Assert.Same(session, engine.GetAudioCore().GetHostPlugin());
		// The held-back restart runs once, when nothing holds a suspension: the engine stops, starts on a new
		// session and the user is told.
		host.SetSuspended(false);
		Assert.True(engine.IsRunning());
		Assert.NotSame(session, engine.GetAudioCore().GetHostPlugin());
	}, errorsReported: 1);

	[Fact]
	public void TransportBindingPointsPlayAndStopTheRunningTransport() => Running((host, engine) =>
	{
		// The transport's binding source, as HostController lists it among its built-in sources.
		var points = new TransportBindings(host);
		const int Play = 0, PlayStop = 3, PlayRewind = 4, Playing = 17, Tempo = 21;
		points.SetBindingValue(Play, 1, 0, 0);
		Assert.Equal(TransportState.Playing, engine.GetTransport().GetTransportState());
		Assert.Equal(1f, points.GetBindingValue(Playing));
		// A switch binding's off value stops the transport where it is, or rewinds it.
		points.SetBindingValue(PlayStop, 0, 0, 0);
		Assert.Equal(TransportState.Paused, engine.GetTransport().GetTransportState());
		points.SetBindingValue(PlayRewind, 1, 0, 0);
		points.SetBindingValue(PlayRewind, 0, 0, 0);
		Assert.Equal(TransportState.Stopped, engine.GetTransport().GetTransportState());
		Assert.Equal((float)host.GetCurrentSong().Metronome.Tempo, points.GetBindingValue(Tempo));
	});

	[Fact]
	public void HostShowsItsTrayIconOnStartAndAStartWhileItShowsStops()
	{
		// The shared host started and showed its icon; the icon is this process's own.
		var host = AppStart.Host;
		Assert.True(host.GetConsoleLog().IsVisible());
		Assert.False(host.Start("tests"));
	}

	[Fact]
	public void FilterDialogPreviewAppliesMidiSentWhileTheEngineRuns() => Running((host, engine) =>
	{
		var route = new MidiRoute();
		var sostenuto = new SostenutoFilter();
		route.GetMidiFilter().GetItems().Add(sostenuto);
		var dlg = new MidiFilterDialog(route.GetMidiFilter());
		dlg.Show();
		try
		{
			AppRoutingTests.Call(dlg, "SelectItem", sostenuto);
			var editor = ((System.Collections.IDictionary)AppRoutingTests.Field(dlg, "_editors"))[sostenuto];
			var bar = (GuiKit.Forms.View)AppRoutingTests.Field(editor, "_channelMask");
			// The channel bar has the focus, as a click on it gives it (the test display has no window manager).
			typeof(GuiKit.Forms.Form).GetProperty("LastFocusedView").SetValue(dlg.Client, bar);
			// The preview box, as a click ticks it: the monitor listens to the chain's inputs.
			var preview = (GuiKit.Forms.CheckBox)AppRoutingTests.Field(dlg, "chkPreview");
			preview.Toggle();
			engine.GetMidiRouter().Send(MidiMessage.CreateControlChange(5, 66, 127, 0));
			Assert.Equal(0x20u, sostenuto.ChannelMask);
		}
		finally
		{
			dlg.Close();
		}
	});
}
