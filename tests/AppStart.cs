using System;

namespace Tests;

/// <summary>
/// Starts the program's host once for the test process, the way Program.Main does, and creates
/// the shell (the main window) on the GuiKit UI thread. The instance name keeps the tests'
/// settings folder apart from the program's.
/// </summary>
static class AppStart
{
	static readonly Lazy<HostController> Started = new Lazy<HostController>(() =>
	{
		var host = new HostController();
		HostController.SetInstance(host);
		if (!host.Start("tests"))
			throw new InvalidOperationException("HostController.Start returned false");
		return host;
	});

	static AppHost shell;

	public static HostController Host => Started.Value;

	/// <summary>
	/// The shell with its workspace and menu, as Program.Main creates it; call on the UI thread.
	/// </summary>
	public static AppHost Shell()
	{
		if (shell == null)
		{
			var host = Host;
			shell = new AppHost();
			host.LoadSettings();
			// The GuiKit window tests run and quit Application themselves; the shell must not shut
			// the shared host down when they do.
			GuiKit.Application.RevokeCloseListener(shell);
		}
		return shell;
	}
}
