/*
 * Progress window with a message, a bar, a detail line and a Cancel button. A worker calls
 * UpdateProgress for each frame event and reads its result, and ResetProgress shows the final
 * message with a full bar.
 */
using GuiKit;
using GuiKit.Forms;

public sealed class ProgressDialog : Dialog
{
    public ProgressDialog()
    {
        Title = Localizer.Localize(StringTable2.Get(-1952178526));

        var vl = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 10,
            InitSubViews = new View[] {
                _messageLabel = new Label(" ") { Width = 400 },
                _progressBar = new ProgressBar { Width = -1 },
                _detailLabel = new Label(" ") { Width = -1 },
                _cancelButton = new Button(Localizer.Localize(StringTable2.Get(-1952100503))) { GravityOverride = Gravity.Right, IsCancel = true, Click = OnCancel }
            }
        };

        Content = vl;
    }

    public bool UpdateProgress(FrameEventArgs e)
    {
        _detailLabel.Text = string.Format(StringTable2.Get(-1952178352), e.GetIndex(), e.GetCount(), e.GetItem() == null ? StringTable2.Get(-1952062836) : e.GetItem().ReadName());
        // Completed divided by count gives a value from 0 to 1, for example 3 of 12 gives 0.25; a
        // count of zero gives a float NaN or infinity.
        _progressBar.Value = (float)e.GetCompleted() / (float)e.GetCount();
        // Returns false once Cancel has been clicked, and nothing in this class clears the flag.
        return !_cancelled;
    }

    public void ResetProgress()
    {
        _messageLabel.Text = Localizer.Localize(StringTable2.Get(-1952141950));
        _detailLabel.Text = string.Empty;
        _progressBar.Value = 1;
    }

    void OnCancel()
    {
        _cancelled = true;
        // Disabling the button makes cancelling a single action.
        _cancelButton.Enabled = false;
    }

    Label _messageLabel;
    ProgressBar _progressBar;
    Label _detailLabel;
    Button _cancelButton;
    bool _cancelled;
}
