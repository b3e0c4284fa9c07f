/*
 * Builds the About screen as a centred vertical stack. It shows a logo, two text lines from the
 * formatted about info, a thank-you note, and a button whose caption and click action both come
 * from AboutInfoFormatter. A More row follows with Activation, Account and Website buttons.
 * Activation and Account call NavigateTo on the inherited host with a new page, so the panel must
 * be hosted before they are clicked; Website opens an external page through Platform.
 */
using System;
using GuiKit;
using GuiKit.Forms;

internal sealed class AboutPanel : HostedLayout
{
    private LicenseInfo2 license;
    private AboutInfo info;

    public AboutPanel(LicenseInfo2 license, AboutInfo info)
    {
        this.license = license;
        this.info = info;

        // Only the first two lines of the formatted text are shown, so it must contain at least
        // one newline or reading lines[1] throws.
        string[] lines = AboutInfoFormatter.xnx(info).Split('\n');

        Gravity = Gravity.Center;
        Padding = new EdgeInsets(10);
        // The button below takes the info passed to this constructor for both its caption (xny)
        // and its click action (xnz).
        InitSubViews = new View[]
        {
            new ImageView(new Image("Logo.png"))
            {
                Gravity = Gravity.Middle | Gravity.Center,
                Width = -1,
                Height = -2,
                MarginTop = 20,
                MarginBottom = 30,
            },
            new Label(string.Empty)
            {
                Text = lines[0],
                Font = GuiTheme.HeadingFont,
                MarginTop = 15,
            },
            new Label(string.Empty)
            {
                Text = lines[1],
                MarginTop = 15,
            },
            new Label(string.Empty)
            {
                Text = Localizer.Localize("Thank you for using this software."),
                MarginTop = 15,
                TextAlignment = Gravity.Middle | Gravity.Center,
            },
            new Button((string)null)
            {
                Text = AboutInfoFormatter.xny(info),
                MarginTop = 40,
                Click = () => AboutInfoFormatter.xnz(info),
            },
            new FrameLayout()
            {
                Height = -1,
            },
            new TitleLabel(Localizer.Localize("More")),
            new LinearLayout(Orientation.Horizontal)
            {
                Padding = new EdgeInsets(10),
                Height = 48,
                Spacing = 10,
                Width = -2,
                InitSubViews = new View[]
                {
                    new Button(Localizer.Localize("Activation"))
                    {
                        Width = 160,
                        Click = () => host.NavigateTo(new SelectionPage(true)),
                    },
                    new Button(Localizer.Localize("Account"))
                    {
                        Click = () => host.NavigateTo(new LoginView()),
                        Width = 160,
                    },
                    new Button(Localizer.Localize("Website"))
                    {
                        Click = () => Platform.OpenURL("https://www.website.example/"),
                        Width = 160,
                    },
                }
            },
        };
    }
}
