/*
 * Builds a centred page telling the user that the evaluation has expired, with the machine code
 * shown for support and buttons that lead elsewhere through the inherited host. Register goes to a
 * SelectionPage that is not retrying, and one button in the lower row goes to whatever page the
 * factory passed to the constructor returns. The other button in that row opens the update URL in
 * the platform's browser.
 */
using System;

sealed class HelpPage : HostedLayout
{
    /// <summary>
    /// Factory kept rather than a ready page, so each click produces a new layout instance to
    /// navigate to.
    /// </summary>
    Func<HostedLayout> _formRetryTrial;

    public HelpPage(Func<HostedLayout> formRetryTrial)
    {
        _formRetryTrial = formRetryTrial;

        // Layout
        Gravity = GuiKit.Gravity.CenterH;
        Padding = new GuiKit.EdgeInsets(10);
        // The machine code is read once here, when the page is built, and shown as a label. It is
        // not refreshed afterwards.
        InitSubViews = new GuiKit.Forms.View[]
        {
            new GuiKit.Forms.ImageView(new GuiKit.Image(FormRes.Key))
            {
                Gravity = GuiKit.Gravity.Top|GuiKit.Gravity.CenterH,
                Width = -1,
                Height = -2,
                MarginTop = 20,
                MarginBottom = 30,
            },
            new GuiKit.Forms.Label(Localizer.Localize(Knowledge.Your_evaluation_is_expired))
            {
                Font = GuiTheme.TitleFont,
            },
            new GuiKit.Forms.Label(string.Empty)
            {
                MarginTop = 10,
                Text = Localizer.Localize("Thank you for evaluating the latest version of Cantabile."),
            },
            new GuiKit.Forms.Label(string.Empty)
            {
                MarginTop = 10,
                Text = $"Your time limited evaluation has expired.",
                Font = new GuiKit.Font(GuiTheme.GetDefaultFontName(), 14, true),
            },
            new GuiKit.Forms.Label(string.Empty)
            {
                MarginTop = 10,
                Text = Localizer.Localize("You can purchase a license or enter an existing license."),
            },
            new GuiKit.Forms.Label(MachineIdentity.GetMachineCode())
            {
                Font = new GuiKit.Font(GuiTheme.GetDefaultFontName(), 14, true),
                MarginTop = 10,
            },
            new GuiKit.Forms.Label(Localizer.Localize("Please include the machine code above when contacting support."))
            {
                MarginTop = 10,
            },
            new GuiKit.Forms.Button(null)
            {
                IsDefault=true,
                MarginTop=25,
                Text=Localizer.Localize("Register"),
                Click=OnRegister,
            },

            new GuiKit.Forms.FrameLayout() { Height=-1 },

            new GuiKit.Forms.TitleLabel(Localizer.Localize("More Registration Options")),

            new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
            {
                Padding = new GuiKit.EdgeInsets(10),
                Height=48,
                Spacing=10,
                Width = -2,
                InitSubViews = new GuiKit.Forms.View[]
                {
                    new GuiKit.Forms.Button(Localizer.Localize(Knowledge.Purchase_))
                    {
                        Width=160,
                        Click=OnRetry,
                    },
                    new GuiKit.Forms.Button(Localizer.Localize("Check Again"))
                    {
                        Click=()=>GuiKit.Platform.OpenURL(Knowledge.UpdateUrl),
                        Width=160,
                    }
                }
            },
        };
    }

    /// <summary>
    /// Passing false makes the new SelectionPage load local licenses and fill its list at once,
    /// rather than going through its OnManage refresh path.
    /// </summary>
    void OnRegister()
    {
        host.NavigateTo(new SelectionPage(false));
    }

    /// <summary>
    /// Calls the factory at click time. For example, SelectionPage.OnShowHelp supplies () =&gt; new
    /// SelectionPage(false), so this button returns to a new selection page that reloads local
    /// licenses.
    /// </summary>
    void OnRetry()
    {
        host.NavigateTo(_formRetryTrial());
    }
}
