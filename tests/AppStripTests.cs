using System;
using System.Linq;
using System.Threading;
using GuiKit;
using Xunit;

namespace Tests;

// The transport strip's view and tempo commands (input levels, console, tap tempo and its menu) as the shell
// handles them.
public class AppStripTests
{
	static TransportBar2 Strip() => ((WorkspaceLayout)AppStart.Shell().Content).GetTrackList();

	[Fact]
	public void InputLevelsButtonOpensTheSidePanelOnItsMonitorTab() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		bool visible = shell.GetSidePanelVisible();
		var tab = shell.GetSidePanelActiveTab();
		try
		{
			shell.SetSidePanelVisible(false);
			shell.SetSidePanelActiveTab(SidePanelTab.SetList);
			Strip().AllSubViews(false).OfType<CommandButton>().Single(b => b.AutomationId == "showInput").OnClick();
			Assert.True(shell.GetSidePanelVisible());
			Assert.Equal(SidePanelTab.Monitor, shell.GetSidePanelActiveTab());
		}
		finally
		{
			shell.SetSidePanelActiveTab(tab);
			shell.SetSidePanelVisible(visible);
		}
	});

	[Fact]
	public void ConsoleButtonShowsWhetherTheTraceConsoleIsOpen() => Ui.Run(() =>
	{
		// The strip's two view buttons: input levels and the console.
		var console = Strip().AllSubViews(false).OfType<CommandButton>().Single(b => b.label == "View" && b.AutomationId != "showInput");
		// The test process is a console program: it holds its console already, so no trace console opens and the
		// button shows it closed, whatever it showed before.
		console.StateChecked = true;
		console.OnClick();
		Assert.False(console.StateChecked);
	});

	[Fact]
	public void TapTempoMenuSetsTheSongsTempoFromTheTaps() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		var host = AppStart.Host;
		bool hadSong = host.GetCurrentSong() != null;
		try
		{
			host.NewSong();
			var metronome = host.GetCurrentSong().Metronome;
			metronome.Tempo = 100;
			// Three taps a quarter second apart: 240 beats per minute.
			for (int i = 0; i < 3; i++)
			{
				if (i > 0)
					Thread.Sleep(250);
				Assert.True(shell.GetCommandDispatcher().ExecuteCommand("Tempo.Tap", null));
			}
			Assert.InRange(metronome.Tempo, 200, 280);
		}
		finally
		{
			if (!hadSong)
				host.CloseCurrentSong();
		}
	});

	[Fact]
	public void TempoSettingsMenuShowsTheTempoToolbar() => Ui.Run(() =>
	{
		var shell = AppStart.Shell();
		bool toolbar = shell.GetMetronomeVisible();
		try
		{
			shell.SetMetronomeVisible(false);
			Assert.True(shell.GetCommandDispatcher().ExecuteCommand("Tempo.Settings", null));
			Assert.True(shell.GetMetronomeVisible());
		}
		finally
		{
			shell.SetMetronomeVisible(toolbar);
		}
	});
}
