using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Cantabile;
using Cantabile.Core;
using GuiKit;
using Xunit;

namespace Tests;

// Bindings (ParameterBinding in a song's binding list), MIDI learn, the mode dialogs, the value path, binding
// sources and targets, template variables.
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

	// The song's binding source for the port (the engine may hold more MIDI input ports).
	static IBindingSource InputOf(SongProject song, MidiInputTrack port) =>
		song.EnumerateRoutes(false).Single(r => r.__n7b1c92a38126d36a3ff79155() && ((IChainHolder)r.ResolveBindingPoints(null)).GetChildHost() == port.GetInputBindings());

	[Fact]
	public void MidiControllerBindingIsEditedSavedAndReopened()
	{
		InSongWithPort((host, song, port) =>
		{
			// The song's MIDI input port is offered as a binding source (input ports need no edition).
			IBindingSource input = InputOf(song, port);

			var metronome = new MetronomeController(host);
			BindingPoint beat = ((IBindingSource)metronome).ResolveBindingPoints(new int[0]).ListBindingPoints(false, true).First();

			// As the binding list's "add" command does: insert through the undoable list, then fill it in.
			var list = song.GetMidiAssignments();
			var group = new PlaylistItem("pedals");
			list.InsertGroup(1, group);
			var binding = new ParameterBinding();
			list.InsertBinding(group, -1, binding);
			Assert.Same(song, binding.GetSourceContainer());
			binding.SetSourceObject(input.GetStoredName());
			// A MIDI source starts on its first point (omni) with controller events.
			Assert.Equal(-1, binding.GetSourceBindingInfo().Id);
			Assert.Equal(MidiControllerEventKind.Controller, binding.GetSourceMidiEventKind());
			// The source range follows the event's resolution until the user sets it: 7 bits for a controller, 14 for pitch bend.
			Assert.Equal((0f, 127f), (binding.SourceRangeMin, binding.SourceRangeMax));
			binding.SetSourceMidiEventKind(MidiControllerEventKind.PitchBend);
			Assert.Equal((0f, 16383f), (binding.SourceRangeMin, binding.SourceRangeMax));
			binding.SetSourceMidiEventKind(MidiControllerEventKind.Controller);
			string channel3 = binding.FindSourceTarget().ListBindingPoints(true, false).ElementAt(3).Name;
			binding.SetSourceBindingPointName(channel3);
			binding.SetSourceController(7);
			binding.SetTargetObject(((IBindingSource)metronome).GetStoredName());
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
				Assert.Equal(input.GetStoredName(), b.GetSourceObject());
				Assert.Equal(channel3, b.GetSourceBindingPointName());
				Assert.Equal((MidiControllerEventKind.Controller, 7), (b.GetSourceMidiEventKind(), b.GetSourceController()));
				Assert.Equal((((IBindingSource)metronome).GetStoredName(), beat.Name), (b.GetTargetObject(), b.GetTargetBindingPointName()));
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
				new MidiChannelDescriptor(host), new PluginDescriptor2(host), new ItemSource(), new DefaultBindingSource(), new SelectionBindingProvider(host),
				new BindingProvider(host), new RecorderBindings(host), new ProjectPanel(host) };
			Assert.Equal(sources.Length, sources.Select(s => s.GetStoredName()).Distinct().Count());
			Assert.Same(host.GetExtensionManager(), Assert.Single(sources, s => s.__n7b1c92a38126d36a3ff79155()));
			foreach (var s in sources)
				Assert.NotEmpty(s.ResolveBindingPoints(new int[s.GetIndexLevelCount()]).ListBindingPoints(true, true));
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

	// A command as the rack area (the song's RackEditorView) runs it from its menus, showing the current song.
	static void RackCommand(string command)
	{
		AppStart.Shell().GetSongFollower().ShowSong(AppStart.Host.GetCurrentSong());
		var workspace = (WorkspaceLayout)typeof(AppHost).GetMethod("GetWorkspace", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AppStart.Shell(), null);
		Assert.True(workspace.GetSidebarPanel().GetCommandTarget(command).ExecuteCommand(command, null));
	}

	static object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

	// A new binding in the song's default group from the MIDI input port (omni, controller 7) to the media
	// player's binding point `id`.
	static ParameterBinding PortToPlayer(SongProject song, MidiInputTrack port, MediaPlayerRack player, int id)
	{
		var binding = new ParameterBinding();
		song.GetMidiAssignments().InsertBinding(null, -1, binding);
		binding.SetSourceObject(InputOf(song, port).GetStoredName());
		binding.SetSourceController(7);
		var target = (IBindingSource)player;
		binding.SetTargetObject(target.GetStoredName());
		binding.SetTargetBindingPointName(target.ResolveBindingPoints(null).ListBindingPoints(false, true).Single(p => p.Id == id).Name);
		return binding;
	}

	const int PanPosition = 12, FileIndex = 14;

	[Fact]
	public void IncomingControllerValueReachesTheTargetThroughRangeAndCurve()
	{
		InSongWithPort((host, song, port) =>
		{
			RackCommand("insert.mediaPlayer");
			var player = song.GetObjects().OfType<MediaPlayerRack>().Single();
			var binding = PortToPlayer(song, port, player, PanPosition);
			binding.SourceRangeMin = 10;
			binding.SourceRangeMax = 110;
			binding.TargetRangeMin = -0.5f;
			binding.TargetRangeMax = 0.5f;
			binding.OutOfRangeMode = OutOfRangeMode.Clamp;
			// Unlicensed, Bind stops at the Bindings edition check and nothing is bound.
			binding.BindAndNotify();
			Assert.Null(Field(binding, "boundTarget"));

			// Behind the check: what Bind resolves next, through the binding's own lookups; then controller values
			// as the MIDI hook hands them on (value in LowLimit, 7-bit resolution in HighLimit).
			void Set(string name, object value) => typeof(ParameterBinding).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(binding, value);
			Set("isBound", true);
			Set("mode", binding.GetMode());
			Set("boundSource", binding.FindSourceTarget());
			Set("boundTarget", binding.FindTargetBindingPoint());
			Set("sourcePoint", binding.GetSourceBindingInfo());
			Set("targetPoint", binding.GetTargetBindingInfo());
			Set("activeSourceMin", binding.SourceRangeMin);
			Set("activeSourceMax", binding.SourceRangeMax);
			Set("activeTargetMin", binding.TargetRangeMin);
			Set("activeTargetMax", binding.TargetRangeMax);
			var hookValue = typeof(ParameterBinding).GetMethod("OnMidiHookValue", BindingFlags.NonPublic | BindingFlags.Instance);
			void Incoming(int value) => hookValue.Invoke(binding, new object[] { new MidiControllerEventInfo { Kind = MidiControllerEventKind.Controller, LowLimit = value, HighLimit = 127 } });
			try
			{
				// A controller on a float point maps (absolute encoding): 35 is a quarter along 10..110, so a
				// quarter along -0.5..0.5 after the curve (None: the engine's mapping of 0..1 onto itself).
				Incoming(35);
				Assert.Equal(-0.25f, player.PanPosition, 5);
				// Past the source range, Clamp holds the target at its end.
				Incoming(127);
				Assert.Equal(0.5f, player.PanPosition, 5);
			}
			finally
			{
				binding.Unbind();
			}
		});
	}

	// Clicks the binding row's mode column as the bindings list shows it, and edits the dialog it opens.
	static void EditMode(ParameterBinding binding, Action<Dialog> edit)
	{
		var row = new BindingEditorView();
		row.Bind(binding);
		Dialog opened = null;
		Exception error = null;
		PostedCallback.Invoke(() =>
		{
			opened = Window.AllWindows.OfType<Dialog>().Single(d => d.IsModal);
			try { edit(opened); }
			catch (Exception x) { error = x; opened.EndModal(false); return; }
			opened.OnOK();
		});
		((GuiKit.Composited.Button)Field(row, "modeButton")).Click();
		if (error != null)
			throw error;
		Assert.NotNull(opened);
	}

	[Fact]
	public void ModeColumnOpensTheDialogOfTheBindingsModeAndItWritesBack()
	{
		InSongWithPort((host, song, port) =>
		{
			RackCommand("insert.mediaPlayer");
			var player = song.GetObjects().OfType<MediaPlayerRack>().Single();
			var binding = PortToPlayer(song, port, player, PanPosition);

			// Controller to a float point: the curve editor (encoding, ranges, curve, out-of-range mode).
			Assert.Equal(BindingMode.EncodedMapping, binding.GetMode());
			EditMode(binding, d =>
			{
				var curve = Assert.IsType<CurveEditorDialog>(d);
				((GuiKit.Forms.ComboBox<CurveKind>)Field(curve, "_cmbCurveKind")).SelectedItem = CurveKind.ExpandCompress;
				((GuiKit.Forms.Slider)Field(curve, "_sliderCurveAmount")).Value = 0.75;
				((BindingPointTextField)Field(curve, "_txtOutputRangeMin")).SetValue(-0.5);
				((OutOfRangeModeComboBox)Field(curve, "_cmbOutOfRangMode")).SelectedItem = OutOfRangeMode.Discard;
			});
			Assert.Equal((CurveKind.ExpandCompress, 0.5, -0.5f, OutOfRangeMode.Discard), (binding.CurveKind, binding.CurveAmount, binding.TargetRangeMin, binding.OutOfRangeMode));

			// A controller button (a command source) to a float point: the target value sequence.
			binding.SetSourceMidiEventKind(MidiControllerEventKind.ControllerButton);
			Assert.Equal(BindingMode.SingleValue, binding.GetMode());
			EditMode(binding, d => ((BindingPointTextField)Field(Assert.IsType<TargetSequenceDialog>(d), "valueField")).SetValues(new[] { -1.0, 0, 1 }));
			Assert.Equal(new[] { -1f, 0, 1 }, binding.TargetSequence);

			// A controller switch to a float point: the on/off target range.
			binding.SetSourceMidiEventKind(MidiControllerEventKind.ControllerSwitch);
			Assert.Equal(BindingMode.OnOffValue, binding.GetMode());
			EditMode(binding, d =>
			{
				var range = Assert.IsType<TargetRangeDialog>(d);
				((BindingPointTextField)Field(range, "minField")).SetValue(-0.25);
				((BindingPointTextField)Field(range, "maxField")).SetValue(0.75);
			});
			Assert.Equal((-0.25f, 0.75f), (binding.TargetRangeMin, binding.TargetRangeMax));

			// A controller to an index point: the encoding and its speed, shown in percent.
			binding.SetSourceMidiEventKind(MidiControllerEventKind.Controller);
			binding.SetTargetBindingPointName(((IBindingSource)player).ResolveBindingPoints(null).ListBindingPoints(false, true).Single(p => p.Id == FileIndex).Name);
			Assert.Equal(BindingMode.EncodedIndex, binding.GetMode());
			EditMode(binding, d =>
			{
				var encoding = Assert.IsType<ControllerEncodingDialog>(d);
				((GuiKit.Forms.ComboBox<ControllerEncoding>)Field(encoding, "m_cbMidiEncoding")).SelectedItem = ControllerEncoding.RelativeMode2;
				((GuiKit.Forms.DoubleField)Field(encoding, "m_speedValue")).Value = 150;
			});
			Assert.Equal((ControllerEncoding.RelativeMode2, 1.5f), (binding.GetControllerEncoding(), binding.GetRelativeScaling()));
		});
	}

	[Fact]
	public void MidiLearnTakesTheSourceOfAnIncomingEvent()
	{
		InSongWithPort((host, song, port) =>
		{
			RackCommand("insert.LearnBinding");
			var dialog = Window.AllWindows.OfType<LearnBindingDialog>().Single();
			try
			{
				// The engine calls the handler that the port's controller host was given (its method 1):
				// controller 7 on channel 3.
				var hosted = port.GetInputBindings().GetHandle();
				var handler = Marshal.GetDelegateForFunctionPointer<ControllerHandlerDelegate>(CoreInterop.Interop_invoke(hosted, 1));
				handler(new MidiControllerEventInfo { Kind = MidiControllerEventKind.Controller, Channel = 1, Number = 2, Value = 7 });
				dialog.OnOK();
				var b = Assert.Single(song.GetMidiAssignments().GetBindings());
				var input = InputOf(song, port);
				Assert.Equal(input.GetStoredName(), b.GetSourceObject());
				Assert.Equal(input.ResolveBindingPoints(null).GetNameByCode(false, 2), b.GetSourceBindingPointName());
				Assert.Equal((MidiControllerEventKind.Controller, 7), (b.GetSourceMidiEventKind(), b.GetSourceController()));
				// The dialog has closed and let go of the port.
				Assert.True(Ui.Pump(() => CoreInterop.Interop_invoke(hosted, 1) == IntPtr.Zero));
			}
			finally
			{
				LearnBindingDialog.CloseInstance();
			}
		});
	}

	[Fact]
	public void ExpressionDialogShowsTheLiveResultOfItsText()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var variables = AppStart.Host.GetAudioEngine().GetVariables();
			string count = "4";
			variables.SetVariable("W3Count", () => count);
			// As the binding row opens it for an expression source parameter.
			var dialog = new ExpressionDialog("[W3Count] songs");
			try
			{
				dialog.Show();
				var result = (GuiKit.Forms.TextField)Field(dialog, "resultField");
				Assert.Equal("4 songs", result.Text);
				count = "5";
				variables.Notify("W3Count");
				Assert.Equal("5 songs", result.Text);
				dialog.Close();
				// Closed, it no longer listens.
				count = "6";
				variables.Notify("W3Count");
				Assert.Equal("5 songs", result.Text);
			}
			finally
			{
				variables.RemoveVariable("W3Count");
			}
		});
	}

	[Fact]
	public void CustomButtonsAddItemOpensTheMidiControlDialogAndAddsTheEditedButton()
	{
		Ui.Run(() =>
		{
			var workspace = (WorkspaceLayout)typeof(AppHost).GetMethod("GetWorkspace", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AppStart.Shell(), null);
			var panel = workspace.GetMeterPanel();
			var buttons = typeof(CustomButtonsPanel).GetProperty("Buttons", BindingFlags.NonPublic | BindingFlags.Instance);
			var old = (System.Collections.Generic.List<CustomButtonsPanel.CustomButton>)buttons.GetValue(panel);
			int before = old.Count;
			// The controller bar's context menu outside any button: its first item adds a button through the dialog.
			var menu = (Menu)typeof(CustomButtonsPanel).GetMethod("BuildContextMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { null });
			Exception error = null;
			PostedCallback.Invoke(() =>
			{
				var d = Window.AllWindows.OfType<MidiControlEditDialog>().SingleOrDefault(w => w.IsModal);
				if (d == null)
					return;
				try
				{
					((GuiKit.Forms.TextField)Field(d, "m_editTip")).Text = "W3 tip";
					((GuiKit.Forms.TextField)Field(d, "m_editCaption")).Text = "W3 cap";
					// Picking "Midi Controller" in the command list, as the user's selection raises it.
					var mapping = Field(d, "m_comboMapping");
					var items = (System.Collections.IEnumerable)mapping.GetType().GetProperty("Items").GetValue(mapping);
					var controller = items.Cast<object>().Single(x => x != null && x.GetType().Name == "MidiEventItem"
						&& (MidiControllerEventKind)x.GetType().GetMethod("GetEventKind").Invoke(x, null) == MidiControllerEventKind.Controller);
					mapping.GetType().GetProperty("SelectedItem").SetValue(mapping, controller);
					mapping.GetType().GetMethod("OnSelectionChanged").Invoke(mapping, null);
					((GuiKit.Forms.ComboBox<CustomButtonsPanel.CustomButtonStyle>)Field(d, "m_comboControlType")).SelectedItem = CustomButtonsPanel.CustomButtonStyle.ToggleButton;
					((GuiKit.Forms.IntegerField)Field(d, "m_editChannel")).Value = 5;
					((GuiKit.Forms.IntegerField)Field(d, "m_editController")).Value = 20;
					((GuiKit.Forms.IntegerField)Field(d, "m_editValueMin")).Value = 10;
					((GuiKit.Forms.IntegerField)Field(d, "m_editValueMax")).Value = 100;
				}
				catch (Exception x) { error = x; d.EndModal(false); return; }
				d.OnOK();
			});
			((MenuItem)menu.Items[0]).PerformClick();
			menu.Dispose();
			if (error != null)
				throw error;
			var list = (System.Collections.Generic.List<CustomButtonsPanel.CustomButton>)buttons.GetValue(panel);
			var b = list.Except(old).Single();
			try
			{
				Assert.Equal(before + 1, list.Count);
				// It lands after the existing buttons, before the bar's trailing spacer.
				Assert.Same(b, list.Last());
				Assert.Equal(("W3 tip", "W3 cap", (string)null), (b.TipText, b.CaptionText, b.Command));
				// The channel is shown 1..16 and stored zero-based.
				Assert.Equal((MidiControllerEventKind.Controller, 4, 20, 10, 100, CustomButtonsPanel.CustomButtonStyle.ToggleButton),
					(b.MidiEventKind, b.MidiChannel, b.MidiController, b.MidiValueMin, b.MidiValueMax, b.InteractionStyle));
			}
			finally
			{
				b.RemoveFromSuperview();
			}
		});
	}

	[Fact]
	public void ControllerBarButtonsAreSavedWithTheSettingsAndLoadedBack()
	{
		Ui.Run(() =>
		{
			var host = AppStart.Host;
			var workspace = (WorkspaceLayout)typeof(AppHost).GetMethod("GetWorkspace", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AppStart.Shell(), null);
			var panel = workspace.GetMeterPanel();
			var property = typeof(CustomButtonsPanel).GetProperty("Buttons", BindingFlags.NonPublic | BindingFlags.Instance);
			System.Collections.Generic.List<CustomButtonsPanel.CustomButton> Buttons() => (System.Collections.Generic.List<CustomButtonsPanel.CustomButton>)property.GetValue(panel);
			var first = Buttons()[0];
			string caption = first.CaptionText;
			int count = Buttons().Count;
			var data = host.GetSettingsData();
			var kept = new System.Collections.Generic.Dictionary<string, object>(data);
			// The settings file is put back as it was, so later starts load what they loaded before.
			string file = host.GetSettingsFilePath();
			byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
			try
			{
				first.CaptionText = "W3 saved";
				host.SaveSettings();
				var saved = Serializer.Load<System.Collections.Generic.Dictionary<string, object>>(file, SerializeOptions.None);
				first.CaptionText = "W3 changed";
				// As the next start loads the settings file: the bar's buttons are replaced by the saved ones.
				data.Clear();
				data[Messages.CustomButtonsPersistKey] = saved[Messages.CustomButtonsPersistKey];
				host.LoadSettings();
				var loaded = Buttons();
				Assert.Equal(count, loaded.Count);
				Assert.NotSame(first, loaded[0]);
				Assert.Equal("W3 saved", loaded[0].CaptionText);
				// The trailing spacer is still the last view of the bar.
				Assert.IsNotType<CustomButtonsPanel.CustomButton>(((GuiKit.Composited.View)Field(panel, "buttonsSplitter")).SubViews.Last());
			}
			finally
			{
				Buttons()[0].CaptionText = caption;
				if (before != null)
					File.WriteAllBytes(file, before);
				else
					File.Delete(file);
				data.Clear();
				foreach (var entry in kept)
					data[entry.Key] = entry.Value;
			}
		});
	}

	[Fact]
	public void KeyBindingIsHeardUnderTheKeyItsHotKeyNames()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			// A binding from the keystroke source, its key as the binding row's hot-key dialog writes it.
			var keys = host.GetExtensionManager();
			BindingPoint press = ((BindingSource)keys).ListBindingPoints(true, false).First();
			var binding = new ParameterBinding();
			host.GetCurrentSong().GetMidiAssignments().InsertBinding(null, -1, binding);
			binding.SetSourceObject(((IBindingSource)keys).GetStoredName());
			binding.SetSourceBindingPointName(press.Name);
			binding.SetSourceParameter("Ctrl+F5");
			int triggered = 0;
			binding.AddStateChangedListener(on => triggered++);
			// Behind the Bindings edition check, Bind hands the keystroke source the binding under its key text.
			((IKeystrokeBinding)keys).AddListener(press.Id, binding.GetSourceParameter(), binding);
			try
			{
				// The key the shell sees, numbered as its shortcuts are: only Ctrl+F5 reaches the binding.
				Assert.False(keys.TriggerBinding(press.Id, ShortcutKey.TokenOf(new Key { KeyCode = 0x74 })));
				Assert.True(keys.TriggerBinding(press.Id, ShortcutKey.TokenOf(new Key { KeyCode = 0x74, Modifiers = KeyModifiers.Control })));
				Assert.Equal(1, triggered);
			}
			finally
			{
				((IKeystrokeBinding)keys).RemoveListener(binding);
				host.NewSong();
			}
		});
	}

	[Fact]
	public void StatesSourceRequestsTheSongsStateAndTheShellTakesItUp()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			try
			{
				var song = host.GetCurrentSong();
				var first = song.AddState("W3 first", -1, null, false, false);
				var second = song.AddState("W3 second", -1, null, false, false);
				Assert.Same(second, song.GetCurrentState());
				// The song-states source as EnumeratePlugins builds it behind the States edition; a binding sets its
				// "select by index" point (16, the even one of its pair: asked at once) to 0.
				var states = (IBindingTarget)new ProjectPanel(host);
				states.SetBindingValue(16, 0, 0, 0);
				// While the request is outstanding the source reports the requested state.
				Assert.Equal(0f, states.GetBindingValue(16));
				// The shell names the request in its notification popup and takes it up when the popup closes;
				// unlicensed, the change itself then stops at the RackStates edition check.
				Assert.True(Ui.Pump(() => states.GetBindingValue(16) == 1f));
				Assert.Same(second, song.GetCurrentState());
			}
			finally
			{
				host.NewSong();
			}
		});
	}

	[Fact]
	public void MetronomeFlashSwitchReachesTheShellsTempoFlash()
	{
		Ui.Run(() =>
		{
			var flash = AppStart.Shell().TempoFlash;
			var host = AppStart.Host;
			host.NewSong();
			bool was = flash.GetFlashingEnabled();
			var metronome = (IBindingTarget)new MetronomeController(host);
			try
			{
				// The metronome source's "flash the tempo" switch (17), as a binding sets it and reads it back.
				metronome.SetBindingValue(17, was ? 0f : 1f, 0, 0);
				Assert.Equal(!was, flash.GetFlashingEnabled());
				Assert.Equal(was ? 0f : 1f, metronome.GetBindingValue(17));
			}
			finally
			{
				flash.SetFlashingEnabled(was);
			}
		});
	}

	[Fact]
	public void MetronomeDenominatorIndexReadsBackAsSet()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			var metronome = (IBindingTarget)new MetronomeController(host);
			// The metronome's denominator index (16), as a binding sets it and reads it back: 2 is a quarter note.
			metronome.SetBindingValue(16, 2f, 0, 0);
			Assert.Equal(4, host.GetCurrentSong().Metronome.TimeSignature.Denominator);
			Assert.Equal(2f, metronome.GetBindingValue(16));
		});
	}

	[Fact]
	public void BindingGroupsDraggedTogetherKeepTheirOrder()
	{
		InSongWithPort((host, song, port) =>
		{
			var list = song.GetMidiAssignments();
			int first = list.GetGroups().Count;
			foreach (var name in new[] { "a", "b", "c", "d" })
				list.InsertGroup(list.GetGroups().Count, new PlaylistItem(name));
			var panel = new TreeListController();
			panel.SetDocument(song);
			try
			{
				// As a drag of the selected headers "a" and "b" onto the header "d" moves them.
				((GuiKit.Composited.IListProviderWithMoveSupport)panel).Move(new[] { panel.GetFlatIndex(first, -1), panel.GetFlatIndex(first + 1, -1) }, panel.GetFlatIndex(first + 3, -1));
				Assert.Equal(new[] { "c", "a", "b", "d" }, list.GetGroups().Skip(first).Select(g => g.GetName()));
			}
			finally
			{
				panel.SetDocument(null);
			}
		});
	}

	[Fact]
	public void ControllerBarBindingsItemTakesTheCreateBindingCommandState()
	{
		Ui.Run(() =>
		{
			var workspace = (WorkspaceLayout)typeof(AppHost).GetMethod("GetWorkspace", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(AppStart.Shell(), null);
			var menu = (Menu)typeof(CustomButtonsPanel).GetMethod("BuildContextMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(workspace.GetMeterPanel(), new object[] { null });
			var item = menu.Items.OfType<PluginsMenuItem>().Single();
			menu.Dispose();
			// As the menu asks the shell for its item's state: without the bindings edition the workspace hides it.
			Assert.Equal(CommandState.Hidden, AppStart.Shell().GetCommandTarget().GetCommandState(item.CommandId));
		});
	}

	// Stands for a binding from the surface's text source whose target refreshes a shown variable, as the set
	// list's next-song target refreshes the set list status.
	sealed class RefreshingTarget : ITriggerable
	{
		public Action Refresh;
		public void Trigger() { }
		public void Trigger(float value) { }
		public void Trigger(object value) => Refresh?.Invoke();
	}

	[Fact]
	public void ShownTextFollowsAChangeWhoseTextBindingRefreshesAnotherVariable()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var variables = AppStart.Host.GetAudioEngine().GetVariables();
			string song = "A";
			variables.SetVariable("W3Song", () => song);
			variables.SetVariable("W3Status", () => song + " next");
			var surface = (IKeystrokeBinding)new SurfaceBindings(AppStart.Host);
			var target = new RefreshingTarget();
			// The text source's point 5 watches an expression; its change reaches the binding first.
			surface.AddListener(5, "[W3Song]", target);
			target.Refresh = () => variables.Notify("W3Status");
			var status = new ExpressionDialog("[W3Status]");
			var dialog = new ExpressionDialog("[W3Song]");
			try
			{
				status.Show();
				dialog.Show();
				song = "B";
				variables.Notify("W3Song");
				Assert.Equal("B", ((GuiKit.Forms.TextField)Field(dialog, "resultField")).Text);
			}
			finally
			{
				dialog.Close();
				status.Close();
				surface.RemoveListener(target);
				variables.RemoveVariable("W3Song");
				variables.RemoveVariable("W3Status");
			}
		});
	}
}
