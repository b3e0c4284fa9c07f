/*
 * Shows a modal progress dialog only once a load with plugins has run over a second, and tears it
 * down when the load ends. BeginLoad stamps the start time, ReportProgress opens the dialog on
 * demand and relays progress, and EndLoad closes it and clears the AppHost busy-dialog slot.
 */
using System;
using System.Security;
using GuiKit;

public sealed class BusyDialogController : ILoadProgress
{
    private HostController host;
    private ProgressDialog dialog;
    private DateTime startTime;

    public BusyDialogController(HostController host)
    {
        this.host = host;
    }

    public void BeginLoad(FrameEventArgs e)
    {
        startTime = DateTime.UtcNow;
    }

    public void EndLoad(FrameEventArgs e)
    {
        if (dialog != null)
        {
            dialog.ResetProgress();
            ((Window)dialog).Dispose();
            dialog = null;
            AppHost.SetBusyDialog(null);
            Application.EndModalSession(); // End modal session
        }
    }

    public bool ReportProgress(FrameEventArgs e)
    {
        if (dialog == null && e.GetPluginCount() > 0)
        {
            DateTime now = DateTime.UtcNow;
            // A report 0.5s after BeginLoad leaves dialog null and returns true, while one at 1.2s
            // with plugins present opens it.
            if (now.Subtract(startTime) > TimeSpan.FromSeconds(1))
            {
                dialog = new ProgressDialog();
                Application.StartModalSession(dialog);
                AppHost.SetBusyDialog(dialog);
            }
        }

        if (dialog != null)
        {
            if (!Application.ContinueModalSession())
            {
                return false;
            }

            return dialog.UpdateProgress(e);
        }

        return true;
    }
}
