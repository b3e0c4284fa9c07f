/*
 * Builds the About page of the options window as a vertical stack: logo image, title, build
 * version, a padded block of third-party license labels, a source-availability note, and a button
 * that opens the product website. Every piece of text goes through Localize, so it comes from the
 * current string table when the layout is built. The page holds no editable settings, so OnDidLoad
 * and ApplyChanges are empty overrides.
 */
using GuiKit;
using GuiKit.Forms;
using Cantabile;

sealed class AboutOptionsPage : OptionsPage
{
    public AboutOptionsPage() : base(Strings.AboutPage_Title.Localize())
    {
    }

    /// <summary>
    /// Nothing to load, because the page only shows fixed text.
    /// </summary>
    public override void OnDidLoad()
    {
    }

    /// <summary>
    /// No settings live on this page, so applying changes does nothing.
    /// </summary>
    public override void ApplyChanges()
    {
    }

    public override View CreateLayout()
    {
        return new LinearLayout(GuiKit.Orientation.Vertical)
        {
            Padding = new EdgeInsets(10, 30, 10, 10),
            InitSubViews = new View[] 
            {			
                new ImageView(new GuiKit.Image("LOGO"))
                {
                    // Anchors the logo to the bottom centre of its slot. The bottom margin of 40
                    // separates it from the title label below.
                    Gravity = Gravity.Bottom | Gravity.Center,
                    Width = -1,
                    Height = -2,
                    MarginBottom = 40
                },
                new TitleLabel(Strings.AboutDialog_AboutCantabile.Localize()),
                new Label(Strings.AboutDialog_BuildVersion.Localize())
                {
                    MarginTop = 10,
                    MarginLeft = 20,
                    MarginRight = 20
                },
                new LinearLayout(GuiKit.Orientation.Vertical)
                {
                    Height = -2,
                    Padding = new EdgeInsets(40, 15, 15, 15),
                    InitSubViews = new View[] 
                    {
                        new Label(Strings.AboutDialog_OtherLicenses.Localize()),
                        new Label(Strings.AboutDialog_NAudioLicense.Localize()), 
                        new Label(Strings.AboutDialog_NAudioRightClickCopy.Localize()), 
                        new Label(Strings.AboutDialog_NAudioLicensePermission.Localize()), 
                    }
                },
                new Label(Strings.AboutDialog_SourceCodeAvailability.Localize())
                {
                    MarginTop = 10,
                    MarginLeft = 20,
                    MarginRight = 20
                },

                new Button("www.product-home.example")
                {
                    MarginTop = 20,
                    GravityOverride = Gravity.Bottom | Gravity.Center,
                    Click = () => Platform.OpenURL("http://product-home.example"),
                },
            }
        };
    }
}
