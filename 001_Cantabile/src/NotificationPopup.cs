/*
 * Shows a short message in a popup without a pointer, positioned on the monitor closest to the
 * shell, and hides it when a timer fires. The static Show reuses one shared instance, replacing
 * its title, message and closed callback before showing it again. When the popup goes away,
 * OnWillDisappear stops and drops the timer, clears the shared instance and runs the callback, and
 * OnDidDisappear then disposes the popup. Close clears the callback before disposing.
 */
using Cantabile;
using GuiKit;
using GuiKit.Composited;
using GuiKit.Styles;
using System;

public sealed class NotificationPopup : Popup
{
    private static NotificationPopup _instance;
    private Label _messageLabel;
    private string _title;
    private Action _closedCallback;
    private Timer _timer;

    public NotificationPopup()
    {
        ShowPointer = false;
        BackgroundView.FillColor = GuiTheme.ButtonFaceColor;

        ContentView = new LinearLayout(Orientation.Vertical)
        {
            Width = -2,
            Height = -2,
            InitSubViews = new View[]
            {
                this._messageLabel = new Label()
                {
                    Text = string.Empty,
                    Font = GuiTheme.LargeTitleFont,
                    TextColor = GuiTheme.SuccessColor,
                    Padding = new EdgeInsets(5),
                    Width = -2,
                    Height = -2,
                    Gravity = Gravity.Center,
                    MinWidth = 180,
                },
            },
        };
    }

    private string GetTitle()
    {
        return this._title;
    }

    private void SetTitle(string title)
    {
        this._title = title;
    }

    private string GetMessage()
    {
        return this._messageLabel.Text;
    }

    private void SetMessage(string message)
    {
        this._messageLabel.Text = message;
    }

    private Action GetClosedCallback()
    {
        return this._closedCallback;
    }

    private void SetClosedCallback(Action callback)
    {
        this._closedCallback = callback;
    }

    public void ShowOnMonitor()
    {
        Monitor monitor = AppHost.Shell.ClosestMonitor;
        // The anchor is the monitor bounds inflated vertically by minus a fifth of their height.
        // On a 1000-pixel-high monitor this inflates by -200.
        this.AnchorRectNative = monitor.NativeBounds.Inflate(0, -monitor.NativeBounds.Height / 5);
        this.AnchorEdge = Gravity.Bottom;
        // If the popup is already showing, the running timer is stopped and restarted, so a
        // repeated Show extends the display time instead of creating a second timer.
        if (this._timer != null)
        {
            this._timer.Stop();
        }
        else
        {
            this._timer = new Timer(1, (timer) =>
            {
                this.Hide();
            });
        }
        this._timer.Start();
        // The content size is cleared before InitializeSize so the popup is sized again for the
        // new message.
        this.ContentSize = Size.Empty;
        this.InitializeSize();
        this.Show();
    }

    protected override void OnWillDisappear()
    {
        // The timer and the shared instance are released before the callback runs, so a callback
        // that calls Show again gets a fresh popup.
        this._timer.Stop();
        this._timer.Dispose();
        this._timer = null;
        _instance = null;
        base.OnWillDisappear();
        if (this.GetClosedCallback() != null)
        {
            this.GetClosedCallback().Invoke();
        }
    }

    protected override void OnDidDisappear()
    {
        base.OnDidDisappear();
        this.Dispose();
    }

    public static void Show(string title, string message, Action closedCallback)
    {
        if (_instance == null)
        {
            _instance = new NotificationPopup();
        }
        _instance.SetTitle(title);
        _instance.SetMessage(message);
        _instance.SetClosedCallback(closedCallback);
        _instance.ShowOnMonitor();
    }

    /// <summary>
    /// The callback is cleared first, so a forced close does not invoke it.
    /// </summary>
    public static void Close()
    {
        if (_instance != null)
        {
            _instance.SetClosedCallback(null);
            _instance.Dispose();
        }
    }
}
