using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cantabile.Racks;
using Xunit;

namespace Tests;

// MIDI routes, MIDI filters and their files, SysEx patterns.
public class AppMidiTests
{
	const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

	static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "midi-tests-" + Guid.NewGuid().ToString("N"))).FullName;

	static object Call(object target, string method, params object[] args) => target.GetType().GetMethod(method, Private | BindingFlags.Public).Invoke(target, args);

	static object Field(object target, string name) => target.GetType().GetField(name, Private).GetValue(target);

	[Fact]
	public void RouteOptionsAndFilterChainAreSavedInTheSongAndReopened()
	{
		var dir = TempDir();
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			var file = Path.Combine(dir, "routes.cantabileSong");
			host.NewSong();
			try
			{
				var route = new MidiRoute();
				route.SetSourcePort("Main Keyboard"); route.SetTargetKind(RoutableObjectKind.OutputPortProvider); route.SetTargetName("Output Ports"); route.SetTargetPort("Main Output");
				(route.SourceChannelMask, route.TargetChannel, route.KeyRangeMin, route.KeyRangeMax, route.Transpose) = (0x0005, 3, 36, 59, -12);
				route.SetIgnoreSharedTranspose(true); route.SetSourceProgramEnabled(true); route.SetSourceProgramNumber(7); route.SetShowKeyRange(true);
				var chain = route.GetMidiFilter().GetItems();
				chain.Add(new TransposeFilterItem { Transpose = 5, KeyRangeMin = 48, NewChannel = 2 });
				chain.Add(new VelocityCurveFilter { InputMin = 10, OutputMax = 100, Curve = 0.5f, EventKind = VelocityCurveFilter.EventKinds.Controller, EventController = 11 });
				chain.Add(new ChannelMapFilterItem { SourceChannels = 0x3, TargetChannels = 0x10 });
				chain.Add(new SysexEncoderFilter { SysexPattern = "F0 43 1$(ch[3..0]) $(value) F7", Suppress = false });
				chain[2].Enabled = false;
				host.GetCurrentSong().GetFirstEntryPoint().GetRoutes().AddItem(route);

				Assert.True(host.RenameCurrentSong(file, false));
				host.CloseCurrentSong();
				Assert.True(host.OpenSong(file, null));

				var loaded = host.GetCurrentSong().GetFirstEntryPoint().GetRoutes().OfType<MidiRoute>().Single();
				Assert.Equal(("Main Keyboard", RoutableObjectKind.OutputPortProvider, "Main Output"), (loaded.GetSourcePort(), loaded.GetTargetKind(), loaded.GetTargetPort()));
				Assert.Equal((0x0005u, 3, 36, 59, -12), (loaded.SourceChannelMask, loaded.TargetChannel, loaded.KeyRangeMin, loaded.KeyRangeMax, loaded.Transpose));
				Assert.Equal((true, true, 7, true), (loaded.GetIgnoreSharedTranspose(), loaded.GetSourceProgramEnabled(), loaded.GetSourceProgramNumber(), loaded.GetShowKeyRange()));

				var items = loaded.GetMidiFilter().GetItems();
				Assert.Equal(4, items.Count);
				var t = Assert.IsType<TransposeFilterItem>(items[0]);
				Assert.Equal((5, 48, 127, 2), (t.Transpose, t.KeyRangeMin, t.KeyRangeMax, t.NewChannel));
				var v = Assert.IsType<VelocityCurveFilter>(items[1]);
				Assert.Equal((10, 127, 0, 100, 0.5f, VelocityCurveFilter.EventKinds.Controller, 11), (v.InputMin, v.InputMax, v.OutputMin, v.OutputMax, v.Curve, v.EventKind, v.EventController));
				var c = Assert.IsType<ChannelMapFilterItem>(items[2]);
				Assert.Equal((0x3u, 0x10u, false), (c.SourceChannels, c.TargetChannels, c.Enabled));
				var s = Assert.IsType<SysexEncoderFilter>(items[3]);
				Assert.Equal(("F0 43 1$(ch[3..0]) $(value) F7", false), (s.SysexPattern, s.Suppress));
				// The chain is the loaded route's own: each item knows its group.
				Assert.All(items, i => Assert.Same(loaded.GetMidiFilter(), i.GetOwner()));
			}
			finally
			{
				host.CloseCurrentSong();
			}
		});
		Directory.Delete(dir, true);
	}

	[Fact]
	public void FilterDialogAddsFiltersEditsThemInTheirEditorsAndUndoes()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var route = new MidiRoute();
			var chain = route.GetMidiFilter().GetItems();
			var dlg = new MidiFilterDialog(route.GetMidiFilter());
			try
			{
				// As the add-filter menu's items do when clicked.
				var itemType = typeof(MidiFilterDialog).GetNestedType("FilterTypeMenuItem", BindingFlags.NonPublic);
				foreach (var kind in new[] { Cantabile.Core.MidiFilterItemType.KeyRange, Cantabile.Core.MidiFilterItemType.Transpose, Cantabile.Core.MidiFilterItemType.Sostenuto })
					Call(dlg, "Menu_ItemClicked", Activator.CreateInstance(itemType, kind));
				Assert.Equal(new[] { typeof(KeyRangeFilterItem), typeof(TransposeFilterItem), typeof(SostenutoFilter) }, chain.Select(i => i.GetType()));

				// Selecting a filter shows its editor; a learnt event's channel goes into the channel bar and on to the filter.
				var sostenuto = (SostenutoFilter)chain[2];
				Call(dlg, "SelectItem", sostenuto);
				var editors = (System.Collections.IDictionary)Field(dlg, "_editors");
				var editor = Assert.IsType<SostenutoEditor>(editors[sostenuto]);
				var bar = (GuiKit.Forms.View)Field(editor, "_channelMask");
				editor.ApplyMidiMessage(bar, MidiMessage.CreateControlChange(5, 66, 127, 0));
				Assert.Equal((0x20u, 0x20L), (sostenuto.ChannelMask, sostenuto.GetLongOption(3, -1)));

				// Undo takes back the last insert, redo puts it back.
				Call(dlg, "CtxMenu_Undo_Click", new object[] { null });
				Assert.Equal(2, chain.Count);
				Call(dlg, "CtxMenu_Redo_Click", new object[] { null });
				Assert.Same(sostenuto, chain[2]);
				Assert.Same(route.GetMidiFilter(), sostenuto.GetOwner());
			}
			finally
			{
				dlg.Close();
			}
		});
	}

	[Fact]
	public void KeyboardShowsRouteZonesAndDraggingAZoneEditsTheRoute()
	{
		Ui.Run(() =>
		{
			var shell = AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			try
			{
				var route = new MidiRoute { Enabled = true, KeyRangeMin = 48, KeyRangeMax = 59 };
				route.SetShowKeyRange(true);
				var hidden = new MidiRoute { Enabled = true, KeyRangeMin = 60, KeyRangeMax = 72 };
				host.GetCurrentSong().GetFirstEntryPoint().GetRoutes().AddItem(route);
				host.GetCurrentSong().GetFirstEntryPoint().GetRoutes().AddItem(hidden);

				// The keyboard rebuilds its zones from the song's shown routes (an unlicensed edition collects
				// none, so the routes are handed over the way HostController collects them).
				var view = shell.GetFilterPanel();
				var shown = ((IEnumerable<MidiRoute>)Call(host, "GetEnabledRoutes", host.GetCurrentSong())).ToList();
				Assert.Equal(new[] { route }, shown);
				Call(view, "OnEnabledItemsChanged", shown);
				Assert.Equal((true, false), (view.HasKeyRange(route), view.HasKeyRange(hidden)));

				var keyboard = (PianoKeyboard)Field(view, "_keyboard");
				keyboard.SetCompact(false);
				keyboard.SetKeyRangesVisible(true);
				keyboard.Frame = new GuiKit.Rectangle(0, 0, 1280, 100);   // 10 px a note along the zone strip
				var zone = keyboard.GetItemBounds(keyboard.FindItem(route));

				// Dragging the right edge five notes on widens the route; dragging the body transposes it.
				var y = zone.Top + zone.Height / 2;
				keyboard.DoPointerEvent(GuiKit.PointerEvent.PrimaryDown, 1, new GuiKit.Vector(zone.Right - 1, y));
				keyboard.DoPointerEvent(GuiKit.PointerEvent.Drag, 1, new GuiKit.Vector(zone.Right + 49, y));
				keyboard.DoPointerEvent(GuiKit.PointerEvent.PrimaryUp, 1, new GuiKit.Vector(zone.Right + 49, y));
				Assert.Equal((48, 64), (route.KeyRangeMin, route.KeyRangeMax));

				zone = keyboard.GetItemBounds(keyboard.FindItem(route));
				var x = zone.Left + zone.Width / 2;
				keyboard.DoPointerEvent(GuiKit.PointerEvent.PrimaryDown, 1, new GuiKit.Vector(x, y));
				keyboard.DoPointerEvent(GuiKit.PointerEvent.Drag, 1, new GuiKit.Vector(x - 120, y));
				keyboard.DoPointerEvent(GuiKit.PointerEvent.PrimaryUp, 1, new GuiKit.Vector(x - 120, y));
				Assert.Equal((48, 64, -12), (route.KeyRangeMin, route.KeyRangeMax, route.Transpose));
			}
			finally
			{
				host.CloseCurrentSong();
			}
		});
	}

	[Fact]
	public void EveryFilterKindBuildsItsOwnItemAndDescribesItself()
	{
		var _ = AppStart.Host;
		foreach (Cantabile.Core.MidiFilterItemType kind in Enum.GetValues(typeof(Cantabile.Core.MidiFilterItemType)))
		{
			// As the add-filter menu and the JSON reader create them.
			var item = (MidiFilterItem)Activator.CreateInstance(MidiFilterItem.ResolveImplementationType(kind));
			Assert.Equal(kind, item.GetItemType());
			Assert.True(item.Enabled);
			Assert.False(string.IsNullOrEmpty(item.GetTitle()), kind.ToString());
			Assert.False(string.IsNullOrEmpty(MidiFilterItem.GetDisplayName(kind)));
			item.Dispose();
		}
		Assert.Throws<ArgumentException>(() => MidiFilterItem.ResolveImplementationType((Cantabile.Core.MidiFilterItemType)99));

		// Value ranges and controller numbers follow the event kind (14-bit kinds span 16384 values).
		Assert.Equal((16384, 128), (VelocityCurveFilter.GetValueRange(VelocityCurveFilter.EventKinds.PitchBend), VelocityCurveFilter.GetValueRange(VelocityCurveFilter.EventKinds.Notes)));
		Assert.Equal((32, 0), (VelocityCurveFilter.GetFineBase(VelocityCurveFilter.EventKinds.FineController), VelocityCurveFilter.GetFineBase(VelocityCurveFilter.EventKinds.ChannelPressure)));
		Assert.Equal((true, false), (ButtonBankFilterItem.UsesEventController(ButtonBankFilterItem.MidiEventType.NRPNFine), ButtonBankFilterItem.UsesEventController(ButtonBankFilterItem.MidiEventType.BankSelect)));
	}

	[Fact]
	public void FilterChainFileIsSavedAndLoadedWithEachItemsSettingsOnItsHandle()
	{
		// As MidiFilterDialog exports and imports a *.Cantabile.MidiFilters file.
		var _ = AppStart.Host;
		var dir = TempDir();
		var file = Path.Combine(dir, "chain.Cantabile.MidiFilters");
		var chain = new List<MidiFilterItem>
		{
			new KeyRangeFilterItem { KeyRangeLow = 21, KeyRangeHigh = 47, Transpose = 12, NewChannel = 1, NotesOnly = true, SuppressOutOfRangeNotes = false },
			new ProgramMapFilterItem { ChannelMask = 0x8, SourceProgram = 4, TargetProgram = 40, TargetChannel = 9 },
			new CCLatchItem { SourceController = 64, TargetController = 66, TargetValues = "0,127", EdgeTriggered = false },
			new ButtonBankFilterItem { BankAControllers = "20-27", BankABase = 8, BankBMultiplier = 3, EventType = ButtonBankFilterItem.MidiEventType.Controller, EventController = 70 },
			new HuiSwitchDecoderItem { ChannelMask = 0x2, TargetChannel = 5 },
			new StickyNoteFilterItem { Monophonic = true, ReleaseNote = 60 },
			new SostenutoFilter { ChannelMask = 0x4 },
			new NoteToControllerItem { NoteMin = 24, NoteMax = 35, TargetController = 80, MaxValue = 90 },
			new VelocityGateFilter { VelocityMin = 30, VelocityMax = 90, VelocityDelta = -10, PassthroughOriginalEvent = true },
		};
		Serializer.SaveToFile(file, chain, SerializeOptions.Normal, null);
		var loaded = Serializer.LoadFromFile<List<MidiFilterItem>>(file, SerializeOptions.Normal);

		Assert.Equal(chain.Select(i => i.GetType()), loaded.Select(i => i.GetType()));
		// The settings reached the new items' native filters (the engine reads them from the handle).
		var k = (KeyRangeFilterItem)loaded[0];
		Assert.Equal(new long[] { 21, 47, 12, 0 }, new[] { 40, 41, 33, 42 }.Select(op => k.GetLongOption(op, -1)));
		var p = (ProgramMapFilterItem)loaded[1];
		Assert.Equal((8u, 4, 40, 9, 40L), (p.ChannelMask, p.SourceProgram, p.TargetProgram, p.TargetChannel, p.GetLongOption(79, -1)));
		var l = (CCLatchItem)loaded[2];
		Assert.Equal((64, 66, "0,127", false), (l.SourceController, l.TargetController, l.TargetValues, l.EdgeTriggered));
		// The button bank keeps its controller lists only on the native side.
		var b = (ButtonBankFilterItem)loaded[3];
		Assert.Equal(("20-27", 8, 3, ButtonBankFilterItem.MidiEventType.Controller, 70), (b.BankAControllers, b.BankABase, b.BankBMultiplier, b.EventType, b.EventController));
		var st = (StickyNoteFilterItem)loaded[5];
		Assert.Equal((5, true, 60, 4u), (((HuiSwitchDecoderItem)loaded[4]).TargetChannel, st.Monophonic, st.ReleaseNote, ((SostenutoFilter)loaded[6]).ChannelMask));
		var n = (NoteToControllerItem)loaded[7];
		Assert.Equal((24, 35, 80, 90), (n.NoteMin, n.NoteMax, n.TargetController, n.MaxValue));
		var g = (VelocityGateFilter)loaded[8];
		Assert.Equal((30, 90, -10, true), (g.VelocityMin, g.VelocityMax, g.VelocityDelta, g.PassthroughOriginalEvent));

		// An unknown filter kind is refused rather than loaded as another filter.
		File.WriteAllText(file, File.ReadAllText(file).Replace("\"Sostenuto\"", "\"NoSuchFilter\""));
		var x = Assert.Throws<RouteException>(() => Serializer.LoadFromFile<List<MidiFilterItem>>(file, SerializeOptions.Normal));
		Assert.IsType<InvalidDataException>(x.InnerException);
		Directory.Delete(dir, true);
	}

	[Fact]
	public void SysexPatternsCompileMatchCaptureAndGenerate()
	{
		var table = new BitPatternMatcher();
		table.AddVariable("ch", 1);
		table.AddVariable("value", 2);
		table.SetPattern("F0 43 1$(ch[3..0]) [0?1?]? $(value) F7");
		Assert.True(table.IsCompiled(), table.GetError());

		Assert.True(table.Matches(new byte[] { 0xF0, 0x43, 0x1A, 0x6C, 0x64, 0xF7 }));
		Assert.Equal((0xAu, 0x64u), (table.outputBits[1], table.outputBits[2]));
		Assert.False(table.Matches(new byte[] { 0xF0, 0x43, 0x1A, 0x1C, 0x64, 0xF7 }));   // fixed bit differs
		Assert.False(table.Matches(new byte[] { 0xF0, 0x43, 0x1A, 0x6C, 0x64 }));         // wrong length
		Assert.False(table.Matches(new byte[] { 0xF0, 0x42, 0x1A, 0x6C, 0x64, 0xF7 }));

		// Wildcards come out as zero; captured values go back to their bit slots.
		table.outputBits = new uint[256];
		(table.outputBits[1], table.outputBits[2]) = (3, 0x7F);
		Assert.Equal(new byte[] { 0xF0, 0x43, 0x13, 0x20, 0x7F, 0xF7 }, table.ExtractValues());

		// A field split over two bytes is OR-ed into one value.
		var wide = new BitPatternMatcher();
		wide.AddVariable("v", 1);
		wide.SetPattern("B0 [0]$(v[13..7]) [0]$(v[6..0])");
		Assert.True(wide.Matches(new byte[] { 0xB0, 0x12, 0x34 }));
		Assert.Equal((0x12u << 7) | 0x34u, wide.outputBits[1]);

		// Errors are kept for the editor instead of thrown; the table has no code then.
		foreach (var bad in new[] { "F0 4", "F0 $(nope) F7", "F 0", "$(ch[0..3])", "[1111]$(ch)", "F0 G7" })
		{
			var t = new BitPatternMatcher();
			t.AddVariable("ch", 1);
			t.SetPattern(bad);
			Assert.False(t.IsCompiled() || t.GetError() == null, bad);
		}

		// The encoder filter builds its own table with its variables, and reports a bad pattern.
		var _ = AppStart.Host;
		var enc = new SysexEncoderFilter { SysexPattern = "F0 7F $(nope) F7" };
		Assert.NotNull(enc.GetSysexPattern());
		enc.SysexPattern = "F0 7F 00 F7";
		Assert.Null(enc.GetSysexPattern());
	}

	// RackDocument's own method, looked up on the base class (the song is a subclass).
	static object CallDocument(RackDocument doc, string method, params object[] args) => typeof(RackDocument).GetMethod(method, Private).Invoke(doc, args);

	// The editor the dialog shows for a filter once it is selected in the list.
	static MappingEditorBase EditorOf(MidiFilterDialog dlg, MidiFilterItem item)
	{
		Call(dlg, "SelectItem", item);
		return (MappingEditorBase)((System.Collections.IDictionary)Field(dlg, "_editors"))[item];
	}

	// Text typed into a field of an editor, committed as the field reports a change.
	static void Type(object editor, string field, string text)
	{
		var box = (GuiKit.Forms.TextField)Field(editor, field);
		box.Text = text;
		box.OnChanged();
	}

	[Fact]
	public void RouteSettingsAreKeptPerStateAndFollowTheStateChange()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			try
			{
				var song = host.GetCurrentSong();
				var route = new MidiRoute { Enabled = true };
				song.GetFirstEntryPoint().GetRoutes().AddItem(route);
				song.CommitModified();
				// Under the default "significant changes" setting a route edit marks the song modified.
				route.Transpose = 3;
				Assert.True(song.IsModifiedFlag());

				// A new state captures the route's settings as they are.
				var verse = song.AddState("Verse", 1, null, false, false);
				(route.Transpose, route.KeyRangeMin, route.TargetChannel) = (12, 48, 5);
				var chorus = song.AddState("Chorus", 2, null, false, false);

				// Changing state (the part of ChangeState after its states-edition check) loads each route's settings of that state.
				CallDocument(song, "ApplyStateChange", verse, true, false, false, false, null);
				Assert.Equal((3, 0, -1), (route.Transpose, route.KeyRangeMin, route.TargetChannel));
				CallDocument(song, "ApplyStateChange", chorus, true, false, false, false, null);
				Assert.Equal((12, 48, 5), (route.Transpose, route.KeyRangeMin, route.TargetChannel));
			}
			finally
			{
				host.CloseCurrentSong();
			}
		});
	}

	[Fact]
	public void PortFilterButtonOpensTheFilterDialogOnThePortsChain()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var port = new MidiInputTrack { Name = "Keys" };
			// The port's dialog of the MIDI options page; its filter button (shown in the MIDI filters edition) opens the chain.
			var editType = typeof(ChannelListPanel).GetNestedType("ItemEditDialog", BindingFlags.NonPublic);
			var edit = Activator.CreateInstance(editType, new MidiClockOptionsPage(), port, null);
			bool added = false;
			int tries = 0;
			Action addFilter = null;
			addFilter = () =>
			{
				var dlg = GuiKit.Window.AllWindows.OfType<MidiFilterDialog>().LastOrDefault();
				if (dlg == null || !dlg.IsModal)
				{
					if (++tries < 100) GuiKit.PostedCallback.Invoke(addFilter);
					return;
				}
				var itemType = typeof(MidiFilterDialog).GetNestedType("FilterTypeMenuItem", BindingFlags.NonPublic);
				Call(dlg, "Menu_ItemClicked", Activator.CreateInstance(itemType, Cantabile.Core.MidiFilterItemType.Transpose));
				added = true;
				dlg.Close();
			};
			GuiKit.PostedCallback.Invoke(addFilter);
			Call(edit, "OpenDetails");
			Assert.True(added);
			Assert.IsType<TransposeFilterItem>(Assert.Single(port.GetMidiFilter().GetItems()));
			// The options page edits copies of the engine's ports: the chain goes with the copy.
			Assert.IsType<TransposeFilterItem>(Assert.Single(Serializer.Clone(port).GetMidiFilter().GetItems()));
		});
	}

	[Fact]
	public void PlugInPortFilterChainMarksTheSongModifiedAndIsKeptWithThePlugIn()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var host = AppStart.Host;
			host.NewSong();
			try
			{
				var song = host.GetCurrentSong();
				// A plug-in with one MIDI input port, as PluginHost makes one per MIDI input of the loaded plug-in.
				var plugin = new PluginHost();
				var port = new MidiFilterPlugin();
				port.SetName("MIDI In");
				plugin.SetMidiPorts(new List<ProjectItem> { port });
				var routing = new RackRouting();
				routing.Objects.Add(plugin);
				song.PasteItems(routing, -1);
				song.CommitModified();

				// edit.midiFilters offers the port as a FilterDocument and opens the dialog on it.
				var dlg = new MidiFilterDialog((FilterDocument)port);
				try
				{
					var itemType = typeof(MidiFilterDialog).GetNestedType("FilterTypeMenuItem", BindingFlags.NonPublic);
					Call(dlg, "Menu_ItemClicked", Activator.CreateInstance(itemType, Cantabile.Core.MidiFilterItemType.KeyRange));
				}
				finally
				{
					dlg.Close();
				}
				Assert.IsType<KeyRangeFilterItem>(Assert.Single(port.GetMidiFilter().GetItems()));
				Assert.Same(port.GetMidiFilter(), Assert.Single(plugin.GetFilterChannelGroups()));
				Assert.True(song.IsModifiedFlag());
				var copy = Serializer.Clone(plugin).GetMidiPorts().OfType<MidiFilterPlugin>().Single();
				Assert.IsType<KeyRangeFilterItem>(Assert.Single(copy.GetMidiFilter().GetItems()));
			}
			finally
			{
				host.CloseCurrentSong();
			}
		});
	}

	[Fact]
	public void FilterEditorsTurnNoteNamesCurvesRangesAndPatternsIntoTheFiltersValues()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var route = new MidiRoute();
			var keys = new KeyRangeFilterItem();
			var curve = new VelocityCurveFilter();
			var ramp = new PitchedVelocityRampItem();
			var decoder = new SysexDecoderItem();
			foreach (var item in new MidiFilterItem[] { keys, curve, ramp, decoder })
				route.GetMidiFilter().GetItems().Add(item);
			var dlg = new MidiFilterDialog(route.GetMidiFilter());
			dlg.Show();
			try
			{
				// Note fields take note names; text that is no note falls back to middle C.
				var k = EditorOf(dlg, keys);
				Type(k, "_keyRangeLowHost", "C2");
				Assert.Equal(36, keys.KeyRangeLow);
				Type(k, "_keyRangeLowHost", "H2");
				Assert.Equal(60, keys.KeyRangeLow);

				// The curve slider's 0..1 is the filter's -1..1.
				var c = EditorOf(dlg, curve);
				var slider = (GuiKit.Forms.Slider)Field(c, "m_curve");
				slider.Value = 0.25;
				slider.OnValueChanged();
				Assert.Equal(-0.5f, curve.Curve);
				// Limits are clamped to the event kind's range (14 bits for pitch bend) and learnt from a note's velocity.
				var kind = (GuiKit.Forms.ComboBox<VelocityCurveFilter.EventKinds>)Field(c, "m_eventKind");
				kind.SelectedItem = VelocityCurveFilter.EventKinds.PitchBend;
				kind.SelectionChanged();
				Type(c, "m_inputMax", "20000");
				Assert.Equal((VelocityCurveFilter.EventKinds.PitchBend, 16383), (curve.EventKind, curve.InputMax));
				c.ApplyMidiMessage((GuiKit.Forms.View)Field(c, "m_inputMin"), MidiMessage.CreateNoteOn(0, 60, 30, 0));
				Assert.Equal(30, curve.InputMin);

				// The velocity ramp shows its scales in percent.
				Type(EditorOf(dlg, ramp), "_velocityRangeMin", "50");
				Assert.Equal(0.5, ramp.VelocityScaleMin, 3);

				// The SysEx decoder compiles its pattern with its own variables; an error is kept for the editor's hint.
				var d = EditorOf(dlg, decoder);
				Type(d, "patternField", "F0 43 $(nope) F7");
				Assert.NotNull(decoder.GetPatternText());
				Type(d, "patternField", "F0 43 1$(channel[3..0]) $(value) F7");
				Assert.Null(decoder.GetPatternText());
				Assert.Equal("F0 43 1$(channel[3..0]) $(value) F7", decoder.SysexPattern);
			}
			finally
			{
				dlg.Close();
			}
		});
	}

	[Fact]
	public void RouteSettingsDialogKeepsEditsOnOKAndRollsThemBackOnEscape() => Ui.Run(() =>
	{
		AppStart.Shell();
		var host = AppStart.Host;
		host.NewSong();
		var route = new MidiRoute { Enabled = true };
		host.GetCurrentSong().GetFirstEntryPoint().GetRoutes().AddItem(route);
		try
		{
			// As the route view's edit.midiRouteSettings command opens it.
			MidiRouteDialog.ShowForRoute(route);
			var dlg = (MidiRouteDialog)typeof(MidiRouteDialog).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
			Type(dlg, "keyRangeMinField", "60");
			Type(dlg, "keyRangeMaxField", "84");
			dlg.OnOK();
			Assert.Equal((60, 84), (route.KeyRangeMin, route.KeyRangeMax));

			MidiRouteDialog.ShowForRoute(route);
			Type(dlg, "keyRangeMinField", "10");
			Type(dlg, "transposeField", "+0.5");
			Assert.Equal((10, 5), (route.KeyRangeMin, route.Transpose));
			// Escape pressed in the key range field.
			var field = (GuiKit.Forms.View)Field(dlg, "keyRangeMinField");
			GuiKit.WinInterop.Win32.PostMessage(field.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)27, (IntPtr)1);
			Assert.True(Ui.Pump(() => !dlg.Visible));
			Assert.Equal((60, 84, 0), (route.KeyRangeMin, route.KeyRangeMax, route.Transpose));
		}
		finally
		{
			host.CloseCurrentSong();
		}
	});

	[Fact]
	public void MidiSentFromAnotherThreadReachesAPortsMonitor() => Ui.Run(() =>
	{
		AppStart.Shell();
		// A plug-in's MIDI input port logging, as the MIDI log window starts it.
		var source = (ILogSource)new MidiFilterPlugin();
		int heard = 0;
		var ui = System.Threading.Thread.CurrentThread;
		source.StartLogging(m => heard += System.Threading.Thread.CurrentThread == ui ? 1 : 100);
		try
		{
			var router = AppStart.Host.GetAudioEngine().GetMidiRouter();
			var sender = new System.Threading.Thread(() => router.Send(MidiMessage.CreateNoteOn(0, 60, 100, 0)));
			sender.Start();
			sender.Join();
			// The monitor hears it on the UI thread that started it, from the message loop.
			Assert.True(Ui.Pump(() => heard != 0));
			Assert.Equal(1, heard);
		}
		finally
		{
			source.StopLogging();
		}
	});

	[Fact]
	public void RouteRowTransposeCommandsStepTheRoutesTranspose() => Ui.Run(() =>
	{
		AppStart.Shell();
		var host = AppStart.Host;
		host.NewSong();
		try
		{
			var route = new MidiRoute { Enabled = true };
			host.GetCurrentSong().GetFirstEntryPoint().GetRoutes().AddItem(route);
			var row = new MidiRouteView();
			row.SetRoute(route);
			var target = ((GuiKit.IProvideCommandTarget)row).GetCommandTarget("edit.incrementCoarse");
			Assert.True(target.ExecuteCommand("edit.incrementCoarse", null));
			Assert.True(target.ExecuteCommand("edit.decrementFine", null));
			Assert.Equal(11, route.Transpose);
		}
		finally
		{
			host.CloseCurrentSong();
		}
	});

	// The row's MIDI filter button runs the MIDI filters command, as the plug-in row's filter button and the menu's
	// MIDI filters item do, and its menu's Delete item the track list's delete command; the shell hands them to the
	// window content, here a recorder.
	[Fact]
	public void RouteRowFilterButtonAndMenuRunTheCommandsTheirHandlersTake() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var host = AppStart.Host;
		host.NewSong();
		var workspace = shell.Content;
		var recorder = new CommandRecorder();
		try
		{
			var route = new MidiRoute { Enabled = true };
			host.GetCurrentSong().GetFirstEntryPoint().GetRoutes().AddItem(route);
			var row = new MidiRouteView();
			row.SetRoute(route);
			shell.Content = recorder;
			((GuiKit.Composited.Button)Field(row, "btnMidiFilter")).Click();
			GuiKit.Menu.CommandWindow = shell;
			var title = AppStartTests.Localize("menuID_Delete");
			((GuiKit.Menu)Call(row, "OnTogglePopup")).Items.OfType<GuiKit.MenuItem>().Single(m => m.Title == title).PerformClick();
			Assert.Equal(new[] { StringTable2.Get(-1952079907), "edit.delete" }, recorder.Commands);
		}
		finally
		{
			shell.Content = workspace;
			host.CloseCurrentSong();
		}
	});

	sealed class CommandRecorder : GuiKit.Composited.View, GuiKit.IProvideCommandTarget, GuiKit.ICommandTarget
	{
		public readonly List<string> Commands = new List<string>();
		public GuiKit.ICommandTarget GetCommandTarget(string command) => this;
		public GuiKit.CommandState GetCommandState(string command) => GuiKit.CommandState.Enabled;
		public string GetCommandText(string command) => null;
		public bool ExecuteCommand(string command, object param) { Commands.Add(command); return true; }
	}

	[Fact]
	public void FilterDialogMarksNoFilterOnTheChainWhilePreviewIsOff()
	{
		Ui.Run(() =>
		{
			AppStart.Shell();
			var route = new MidiRoute();
			var sostenuto = new SostenutoFilter();
			route.GetMidiFilter().GetItems().Add(sostenuto);
			var dlg = new MidiFilterDialog(route.GetMidiFilter());
			try
			{
				// The dialog opens on the first filter, with preview off.
				Assert.Same(sostenuto, Field(dlg, "_selectedFilter"));
				Assert.Null(route.GetMidiFilter().GetSelected());
			}
			finally
			{
				dlg.Close();
			}
		});
	}
}
