/*
 * Shows a title, a prompt label, a hot key field and OK/Cancel buttons in a padded vertical
 * layout. Callers read the captured key back through GetHotKey. The shell's hot keys are suspended
 * while the dialog is visible and turned back on when it disappears, so the two overrides must
 * stay paired.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class HotKeyDialog : Dialog
{
    private HotKeyField _HotKeyField;

    public HotKeyDialog(string title, string message)
    {
        Title = title;

        var layout = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(10),
            Spacing = 8,
        };

        layout.InitSubViews = new View[]
        {
            new Label(Localizer.Localize("Press the hot key:")),
            _HotKeyField = new HotKeyField() { Width = 300, MarginTop = -3 },
            new OKCancelButtons(Orientation.Horizontal),
        };

        Content = layout;
    }

    protected override void OnWillAppear()
    {
        AppHost.Shell.HotKeysSuspended = true;
        base.OnWillAppear();
    }

    protected override void OnDidDisappear()
    {
        AppHost.Shell.HotKeysSuspended = false;
        base.OnDidDisappear();
    }

    public string GetHotKey()
    {
        return _HotKeyField.Key;
    }
}
