/// <summary>
/// Modal dialog that shows an internet-connection notice with a Cancel button. One second after
/// construction, it asks VerifyLicense to check the given session against the build timestamp, and
/// ends with that result if still shown.
/// </summary>
sealed class NoticeDialog : GuiKit.Dialog
{
    public NoticeDialog(LicenseInfo2 session)
    {
        Title = Localizer.Localize("CantabileApp");

        var panel = new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Vertical)
        {
            Padding = new GuiKit.EdgeInsets(10),
            Spacing = 8,
            InitSubViews = new GuiKit.Forms.View[]
            {
                new GuiKit.Forms.Label(Localizer.Localize("Cantabile needs an active internet connection to verify its licensed status")),
                new GuiKit.Forms.Button(Localizer.Localize("Cancel")) { IsCancel=true, GravityOverride=GuiKit.Gravity.Right }
            }
        };

        base.Content = panel;

        GuiKit.Timer.OneShot(1.0, () =>
        {
            AboutInfoFormatter.Instance.VerifyLicense(session, BuildInfo3.BuildTimestamp, (result) =>
            {
                // If Cancel already closed the dialog, a late verification result is ignored.
                if (!IsModal)
                    return;
                EndModal(result);
            });
        });
    }
}
