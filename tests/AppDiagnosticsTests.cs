using System;
using System.Linq;
using Cantabile.Core;
using GuiKit;
using GuiKit.Composited;
using Xunit;

namespace Tests;

// Diagnostics (the side panel's info list, the debug options page) and the metronome toolbar's tempo entry as
// the shell holds them.
public class AppDiagnosticsTests
{
	[Fact]
	public void DiagnosticsPanelShowsTheEnginesDriverAfterASessionChange() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var engine = AppStart.Host.GetAudioEngine();
		var panel = (IListProvider)((WorkspaceLayout)shell.Content).GetInspectorPanel().GetEffectsPanel();
		var spec = engine.AudioDriverSpec;
		string Row(int i) => ((View)panel.GetItemView(i)).AllSubViews(false).OfType<Label>().First().Text;
		try
		{
			int rows = panel.GetItemCount();
			engine.AudioDriverSpec = engine.ListDriverSpecs().First(x => x.GetId() == "standin");
			AppStart.Host.NotifySessionChanged();
			// The list is rebuilt, not added to; the driver row names the chosen driver.
			Assert.Equal(rows, panel.GetItemCount());
			Assert.Equal(engine.AudioDriverSpec.GetDisplayName(), Row(rows - 3));
		}
		finally
		{
			engine.AudioDriverSpec = spec;
			AppStart.Host.NotifySessionChanged();
		}
	});

	[Fact]
	public void DebugOptionsPageSetsTheTickedLogFlags() => Ui.Run(() =>
	{
		AppStart.Shell();
		var host = AppStart.Host;
		var flags = host.GetDebugFlags();
		try
		{
			host.SetDebugFlags(flags & ~DebugFlags.LogBindings);
			using (var dlg = new ApplicationOptionsDialog(typeof(DebugOptionsPage), false))
			{
				var page = dlg.Pages.OfType<DebugOptionsPage>().Single();
				// The seventh box: log mappings (five file and console boxes, then VST MIDI, then this one).
				page.View.AllSubViews().OfType<GuiKit.Forms.CheckBox>().ElementAt(6).Toggle();
				page.ApplyChanges();
			}
			Assert.True((host.GetDebugFlags() & DebugFlags.LogBindings) != 0);
		}
		finally
		{
			host.SetDebugFlags(flags);
		}
	});

	// Opens the button's preset list and clicks its Apply button, then fills the dialog that opens and presses its OK.
	static void ApplyFromList<T>(Button button, Action<T> fill) where T : Dialog
	{
		var timers = new Timer[2];
		Timer When(Func<bool> ready, Action act)
		{
			Timer timer = null;
			timer = new Timer(0.05, t =>
			{
				if (!ready())
					return;
				timer.Stop();
				act();
			});
			timer.Start();
			return timer;
		}
		try
		{
			timers[0] = When(() => PopupWindow.Current is Popup, () => ((Popup)PopupWindow.Current).ContentView.AllSubViews(false).OfType<AccentButton>().First().OnClick());
			timers[1] = When(() => Window.AllWindows.OfType<T>().Any(d => d.IsModal), () =>
			{
				var dlg = Window.AllWindows.OfType<T>().Last(d => d.IsModal);
				fill(dlg);
				dlg.OnOK();
			});
			button.OnTrackPopup();
		}
		finally
		{
			foreach (var t in timers)
				t?.Stop();
		}
	}

	[Fact]
	public void MetronomeToolbarEntersTheCurrentSongsTempoAndTimeSignature() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var host = AppStart.Host;
		var toolbar = ((WorkspaceLayout)shell.Content).GetRoutingPanel();
		bool hadSong = host.GetCurrentSong() != null, visible = shell.GetMetronomeVisible();
		var tempos = toolbar.TempoPresets.ToList();
		var signatures = toolbar.TimeSignaturePresets.ToList();
		try
		{
			host.NewSong();
			shell.SetMetronomeVisible(true);
			var metronome = host.GetCurrentSong().Metronome;
			metronome.Tempo = 100;
			Button Find(string id) => toolbar.AllSubViews(false).OfType<Button>().Single(b => b.AutomationId == id);
			// The toolbar follows the current song: its signature button shows the song's signature.
			Assert.Equal(metronome.TimeSignature.ToString(), Find(Messages.SignatureAutomationId).Text);
			ApplyFromList<IntegerInputDialog2>(Find(Messages.TempoAutomationId), d => ((GuiKit.Forms.View)d.Content).AllSubViews().OfType<GuiKit.Forms.IntegerField>().Single().Value = 150);
			Assert.Equal(150, metronome.Tempo);
			Assert.Contains(150, toolbar.TempoPresets);
			// The signature dialog's two lists: beats per bar, then the beat unit.
			ApplyFromList<SizeDialog>(Find(Messages.SignatureAutomationId), d =>
			{
				var lists = ((GuiKit.Forms.View)d.Content).AllSubViews().OfType<GuiKit.Forms.ComboBox<int>>().ToList();
				lists[0].SelectedItem = 7;
				lists[1].SelectedItem = 8;
			});
			Assert.Equal(new TimeSignature2(7, 8), metronome.TimeSignature);
		}
		finally
		{
			toolbar.TempoPresets.Clear();
			toolbar.TempoPresets.AddRange(tempos);
			toolbar.TimeSignaturePresets.Clear();
			toolbar.TimeSignaturePresets.AddRange(signatures);
			shell.SetMetronomeVisible(visible);
			if (!hadSong)
				host.CloseCurrentSong();
		}
	});

	[Fact]
	public void EngineCpuFiguresAreComputedFromTheCpuTimes() => Ui.Run(() =>
	{
		var engine = AppStart.Host.GetAudioEngine();
		// Refreshed twice (the engine is stopped): the figures are the CPU time used in between.
		engine.RefreshAudioState();
		var clock = System.Diagnostics.Stopwatch.StartNew();
		while (clock.ElapsedMilliseconds < 100) { }
		engine.RefreshAudioState();
		// The machine's load and this process's share, as the registry hands them to a display.
		foreach (int name in new[] { -1952119586, -1952119606 })
		{
			Assert.True(((DynamicBinderBase)engine.GetVariables()).TryGetChildValue(StringTable2.Get(name), out var figure));
			Assert.NotEqual(double.NaN.ToString(), ((IBindingNotifier)figure).GetNotifierValue());
		}
	});

	// The tempo dialog refuses a tempo outside 30 to 300: OK shows an error and leaves the dialog open, and the tempo given stays.
	[Fact]
	public void TempoDialogRefusesATempoOutOfRange() => Ui.Run(() =>
	{
		AppStart.Shell();
		var dlg = new IntegerInputDialog2();
		dlg.SetValue(120);
		var shown = new System.Collections.Generic.List<string>();
		bool open = false;
		PostedCallback.Invoke(() =>
		{
			((GuiKit.Forms.View)dlg.Content).AllSubViews().OfType<GuiKit.Forms.IntegerField>().Single().Text = "500";
			dlg.OnOK();
			open = dlg.Visible;
			if (open)
				dlg.Close();
		});
		var timer = AppStartTests.ConfirmMessageBoxes(shown.Add);
		bool ok;
		try { ok = dlg.DoModal(); }
		finally { timer.Dispose(); }
		Assert.False(ok);
		Assert.True(open);
		Assert.Single(shown);
		Assert.Equal(120, dlg.GetValue());
	});
}
