using System;
using System.IO;
using GuiKit;

/// <summary>
/// The program's start: starts the host with its settings, checks for an unclean shutdown, then
/// runs the main window (the shell), which starts the engine and opens the startup files once
/// shown, until it closes; the shell saves the settings and shuts the
/// host down when the application closes.
/// </summary>
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var host = new HostController();
        HostController.SetInstance(host);
        if (!host.Start(null))
            return 1;
        bool firstRun = !File.Exists(host.GetSettingsFilePath());

        int result = Application.Run(() =>
        {
            if (!CleanShutdownDialog.CheckPreviousShutdown())
                return 1;
            var shell = new AppHost();
            host.LoadSettings();
            UiDispatcher.BeginInvoke(() => shell.OnStarted(firstRun));
            return shell;
        });
        CleanShutdownDialog.ClearShutdownMarker();
        return result;
    }
}
