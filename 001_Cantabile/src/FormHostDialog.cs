/*
 * Dialog that shows one hosted layout at a time inside a fixed-size frame and can switch to
 * another. NavigateTo unhooks the previous layout, hooks the new one to this dialog, wraps it in a
 * new Form and focuses it. Closing the dialog unhooks whichever layout is current.
 */
using GuiKit;
using GuiKit.Forms;
using System.Linq;

// Used to show a popup dialog on top of the app

internal sealed class FormHostDialog : Dialog
{
    FrameLayout _dialog;
    Form _currentForm;
    HostedLayout _currentDialogObject;

    public FormHostDialog(HostedLayout initial = null)
    {
        this.Title = Localizer.Localize("Title|Song Mode");
        this.HasCloseButton = true;

        if (initial == null)
            initial = new SelectionPage(true);

        this.Content = new LinearLayout(Orientation.Vertical)
        {
            Width = 650,
            Height = 500,
            Padding = new EdgeInsets(8),
            InitSubViews = new View[]
            {
                _dialog = new FrameLayout
                {
                    Width = -1,
                    Height = -1,
                }
            },
        };

        NavigateTo(initial);

        this.EscapeKeyCloses = true;
    }

    protected override void OnDidDisappear()
    {
        if (_currentDialogObject != null)
            _currentDialogObject.SetHost(null);
        base.OnDidDisappear();
    }

    public void NavigateTo(HostedLayout dlg)
    {
        // This removes everything except the current form from the frame; the current form is
        // disposed further down.
        foreach (var i in _dialog.SubViews.Where(a => _currentForm != a).ToList())
        {
            i.RemoveFromSuperview();
        }

        if (_currentDialogObject != null)
            _currentDialogObject.SetHost(null);

        dlg.SetHost(this);

        if (_currentForm != null)
        {
            _currentForm.RemoveFromSuperview();
            _currentForm.Dispose();
            _currentForm = null;
            _currentDialogObject = null;
        }

        // dlg must be non-null because SetHost was already called on it. The "as" cast gives null
        // for a layout that is not a View.
        _currentForm = new Form(dlg as View)
        {
            WhiteBackground = true,
            Border = true,
        };
        _currentDialogObject = dlg;
        _dialog.SubViews.Add(_currentForm);
        _currentForm.TakeFocus();
    }
}
