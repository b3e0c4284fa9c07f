/*
 * A centred, padded screen whose children stack top to bottom: an image, a title label, a centred
 * text label, a default button, an empty frame, a title label and a horizontal row of two buttons.
 * Every visible string comes from StringTable2.cca, and all but the image path and the URL go
 * through Localizer.Localize. Two buttons navigate the host to a new LoginView, and the last one
 * opens a URL through GuiKit.Platform.OpenURL.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class AboutView : HostedLayout
{
    public AboutView()
    {
        this.Gravity = Gravity.CenterHorizontal;
        this.Padding = new EdgeInsets(10);

        // The array order is the display order. Each navigating click builds a fresh LoginView
        // instead of reusing one, so no view state carries over between visits.
        this.InitSubViews = new View[]
        {
            new ImageView(new Image(StringTable2.cca(-1952113065))) { Gravity = Gravity.Center, Width = -1, Height = -2, MarginTop = 20, MarginBottom = 30 },
            new Label() { Text = Localizer.Localize(StringTable2.cca(-1952110680)), Font = GuiTheme.TitleFont, MarginTop = 15 },
            new Label() { Text = Localizer.Localize(StringTable2.cca(-1952111522)), MarginTop = 15, TextAlignment = Gravity.Center },
            new Button(Localizer.Localize(StringTable2.cca(-1952083314)))
            {
                MarginTop = 30,
                IsDefault = true,
                Width = 250,
                Click = () => host.NavigateTo(new LoginView()),
            },
            new FrameLayout() { Height = -1 },
            new TitleLabel(Localizer.Localize(StringTable2.cca(-1952113010))),
            new LinearLayout(Orientation.Horizontal)
            {
                Padding = new EdgeInsets(10),
                Height = 48,
                Spacing = 10,
                Width= -2,
                InitSubViews = new View[]
                {
                    new Button(Localizer.Localize(StringTable2.cca(-1952111403))) { Click = () => host.NavigateTo(new LoginView()), Width = 160 },
                    new Button(Localizer.Localize(StringTable2.cca(-1952112821))) { Click = () => GuiKit.Platform.OpenURL(StringTable2.cca(-1952114298)), Width = 160 }
                }
            }
        };
    }
}
