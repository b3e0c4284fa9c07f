using System;
using System.IO;
using System.Linq;
using Cantabile.Core;
using Xunit;

namespace Tests;

// Issue 9: bindings (ParameterBinding in a song's binding list), binding sources and targets, template variables.
public class AppBindingTests
{
	// Adds a MIDI input port to the engine's port list (as the MIDI options page applies it), runs the body in a new
	// song, then closes the song and takes the port away again.
	static void InSongWithPort(Action<HostController, SongProject, MidiInputTrack> body)
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			var port = new MidiInputTrack { Name = "Bind Keys", Enabled = true };
			host.GetAudioEngine().MidiInputPorts.Add(port);
			try
			{
				host.NewSong();
				body(host, host.GetCurrentSong(), port);
			}
			finally
			{
				host.GetAudioEngine().MidiInputPorts.Remove(port);
				host.NewSong();
			}
		});
	}

	[Fact]
	public void MidiControllerBindingIsEditedSavedAndReopened()
	{
		InSongWithPort((host, song, port) =>
		{
			// The song's MIDI input port is offered as a binding source (input ports need no edition).
			IBindingSource input = song.EnumerateRoutes(false).Single(r => r.__n7b1c92a38126d36a3ff79155());
			Assert.Same(port.GetInputBindings(), ((IChainHolder)input.__n934dbc3c738c3946ac501a42(null)).GetChildHost());

			var metronome = new MetronomeController(host);
			BindingPoint beat = ((IBindingSource)metronome).__n934dbc3c738c3946ac501a42(new int[0]).__nc6135a8a190dc6da04dde951(false, true).First();

			// As the binding list's "add" command does: insert through the undoable list, then fill it in.
			var list = song.GetMidiAssignments();
			var group = new PlaylistItem("pedals");
			list.InsertGroup(1, group);
			var binding = new ParameterBinding();
			list.InsertBinding(group, -1, binding);
			Assert.Same(song, binding.GetSourceContainer());
			binding.SetSourceObject(input.__nd289ea480e73ac87b084f36e());
			// A MIDI source starts on its first point (omni) with controller events.
			Assert.Equal(-1, binding.GetSourceBindingInfo().Id);
			Assert.Equal(MidiControllerEventKind.Controller, binding.GetSourceMidiEventKind());
			// The source range follows the event's resolution until the user sets it: 7 bits for a controller, 14 for pitch bend.
			Assert.Equal((0f, 127f), (binding.SourceRangeMin, binding.SourceRangeMax));
			binding.SetSourceMidiEventKind(MidiControllerEventKind.PitchBend);
			Assert.Equal((0f, 16383f), (binding.SourceRangeMin, binding.SourceRangeMax));
			binding.SetSourceMidiEventKind(MidiControllerEventKind.Controller);
			string channel3 = binding.FindSourceTarget().__nc6135a8a190dc6da04dde951(true, false).ElementAt(3).Name;
			binding.SetSourceBindingPointName(channel3);
			binding.SetSourceController(7);
			binding.SetTargetObject(((IBindingSource)metronome).__nd289ea480e73ac87b084f36e());
			binding.SetTargetBindingPointName(beat.Name);
			binding.SourceRangeMin = 10;
			binding.SourceRangeMax = 100;
			binding.TargetRangeMin = 0.25f;
			binding.TargetRangeMax = 0.75f;
			binding.CurveKind = CurveKind.ExpandCompress;
			binding.CurveAmount = 0.5;
			binding.OutOfRangeMode = OutOfRangeMode.Clamp;

			string path = Path.Combine(Path.GetTempPath(), "w3bind-" + Guid.NewGuid().ToString("N") + ".song");
			try
			{
				Assert.True(host.RenameCurrentSong(path, false));
				host.CloseCurrentSong();
				Assert.True(host.OpenSong(path, null));
				var reopened = host.GetCurrentSong();
				Assert.NotSame(song, reopened);
				var b = Assert.Single(reopened.GetMidiAssignments().GetBindings());
				// Bindings are saved flat, naming their group; they come back inside it.
				Assert.Same(reopened.GetMidiAssignments().GetGroups()[1], b.GetOwner());
				Assert.Equal(input.__nd289ea480e73ac87b084f36e(), b.GetSourceObject());
				Assert.Equal(channel3, b.GetSourceBindingPointName());
				Assert.Equal((MidiControllerEventKind.Controller, 7), (b.GetSourceMidiEventKind(), b.GetSourceController()));
				Assert.Equal((((IBindingSource)metronome).__nd289ea480e73ac87b084f36e(), beat.Name), (b.GetTargetObject(), b.GetTargetBindingPointName()));
				Assert.Equal((10f, 100f, 0.25f, 0.75f), (b.SourceRangeMin, b.SourceRangeMax, b.TargetRangeMin, b.TargetRangeMax));
				Assert.Equal((CurveKind.ExpandCompress, 0.5, OutOfRangeMode.Clamp), (b.CurveKind, b.CurveAmount, b.OutOfRangeMode));
			}
			finally
			{
				File.Delete(path);
			}
		});
	}

	[Fact]
	public void BuiltInSourcesAreEnumeratedOnlyWithTheBindingsEdition()
	{
		Ui.Run(() =>
		{
			var host = AppStart.Host;
			// Unlicensed: HostController lists no built-in source and passes no extra one through, so songs and the
			// binding service offer only their own ports.
			host.SetExtraPlugins(new IBindingSource[] { new MetronomeController(host) });
			try
			{
				Assert.False(AppInfo.HasEdition(FeatureFlag.Bindings));
				Assert.Empty(host.EnumeratePlugins());
				Assert.Empty(new BindingService().EnumerateBindingPoints().Where(s => s is MetronomeController));
			}
			finally
			{
				host.SetExtraPlugins(null);
			}

			// The sources it registers, built as EnumeratePlugins builds them: a binding finds its source again by
			// the stored name, so no two share one; key bindings are the only input among them.
			var sources = new IBindingSource[] { new SurfaceBindings(host), new ScriptDescriptor(), new SurfaceBinding(host), new TransposeController(host),
				new MetronomeController(host), new TransportBindings(host), host.GetExtensionManager(), new BindingSourceProvider(host), new MidiChannelOption(host),
				new MidiChannelDescriptor(host), new PluginDescriptor2(host), new SelectionBindingProvider(host), new BindingProvider(host), new RecorderBindings(host) };
			Assert.Equal(sources.Length, sources.Select(s => s.__nd289ea480e73ac87b084f36e()).Distinct().Count());
			Assert.Same(host.GetExtensionManager(), Assert.Single(sources, s => s.__n7b1c92a38126d36a3ff79155()));
			foreach (var s in sources)
				Assert.NotEmpty(s.__n934dbc3c738c3946ac501a42(new int[s.__n0dcb05221b0b32f18cd81cb6()]).__nc6135a8a190dc6da04dde951(true, true));
		});
	}

	[Fact]
	public void TextTemplatesResolveTheEnginesVariables()
	{
		Ui.Run(() =>
		{
			var engine = AppStart.Host.GetAudioEngine();
			// As a show note or the recorder's file name is resolved: the engine's template sees the folder and clock
			// variables of its variable provider, and variables added to it later.
			engine.GetVariables().SetVariable("W3Songs", () => "4");
			try
			{
				string text = engine.GetBindingTemplate().Resolve("[WindowsStartupFolder]|[WindowsUserProfileFolder]|[ApplicationLocalAppDataFolder]|[NowYear]-[w3songs]", null);
				Assert.Equal(string.Join("|", Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DateTime.Now.Year + "-4"), text);
			}
			finally
			{
				engine.GetVariables().RemoveVariable("W3Songs");
			}
			Assert.StartsWith("<!", engine.GetBindingTemplate().Resolve("[W3Songs]", null));
		});
	}
}
