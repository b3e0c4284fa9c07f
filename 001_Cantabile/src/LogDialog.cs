/*
 * Shows a resizable window that streams MIDI messages from a log source into a monospaced list
 * view. OpenOrFocus reuses a window already bound to the same source, or else creates one owned by
 * the shell. Attach unhooks from any previous source, hooks the name-change, closed and log-writer
 * callbacks on the new one, and sets the title straight away. When the window disappears it calls
 * Attach(null) to unhook. A key-down with code 27 closes the window, and so does the source
 * closing.
 */
using System;
using System.Linq;
using GuiKit.Forms;
using GuiKit;

public sealed class LogDialog : Dialog
{
    public LogDialog(ILogSource cont)
    {
        Resizeable = true;
        ClientSize=new Size(650, 400);

        Content = new LinearLayout(Orientation.Vertical)
        {
            InitSubViews = new View[]
            {
                _lvLog = new LogView<MidiMessage>()
                {
                    Width=-1,
                    Height=-1,
                    Font = new GuiKit.Font("Courier", 14, false),
                    FormatItem = (index, msg) => string.Format("{0}: {1}: {2}", index, msg.timestamp, msg.ToString()),
                }
            }
        };

        // Attach
        Attach(cont);
    }

    public static void OpenOrFocus(ILogSource cont)
    {
        // Already open?
        LogDialog wnd = Window.AllWindows.OfType<LogDialog>().FirstOrDefault(x => x._appHost == cont);
        // Windows are matched on the exact source they are attached to.
        if (wnd != null)
        {
            wnd.Activate();
            return;
        }

        wnd = new LogDialog(cont);
        wnd.Owner = AppHost.Shell;
        wnd.Show();
    }

    protected override bool OnPreviewKeyEvent(Key key)
    {
        // The key is consumed here, so it does not reach the base handling.
        if (key.EventKind == KeyEventKind.Down && key.KeyCode == 27)
        {
            Close();
            return true;
        }
        return base.OnPreviewKeyEvent(key);
    }

    void Attach(ILogSource cont)
    {
        // Unhook from the existing
        if (_appHost != null)
        {
            // All three callbacks are removed from the old source first, so it no longer calls
            // into this dialog.
            _appHost.DetachLogWriter();
            _appHost.RemoveNameChangedHandler(OnAppNameChanged);
            _appHost.RemoveClosedHandler(OnSourceClosed);
        }

        // Store and attach to new
        _appHost = cont;

        // A null source only unhooks, and the title is left as it was.
        if (_appHost != null)
        {
            _appHost.AddNameChangedHandler(OnAppNameChanged);
            _appHost.AddClosedHandler(OnSourceClosed);
            _appHost.AttachLogWriter(OnLogWrite);

            // Initialise
            OnAppNameChanged();
        }
    }

    void OnLogWrite(MidiMessage entry)
    {
        _lvLog.Write(entry);
    }

    void OnAppNameChanged()
    {
        // The localized format string receives the source's current application name.
        Title = String.Format(Localizer.Localize(Strings.WorkerLogViewer), _appHost.GetApplicationName());
    }

    void OnSourceClosed()
    {
        Close();
    }

    protected override void OnDidDisappear()
    {
        // The window unhooks from its source before the base disappear handling runs.
        Attach(null);
        base.OnDidDisappear();
    }

    ILogSource _appHost;
    LogView<MidiMessage> _lvLog;
}
