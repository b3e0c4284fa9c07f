/*
 * A horizontal banner that shows the promotion from UpdateService: an icon glyph, a title, a
 * subtitle, a clickable call-to-action label and a close button. The banner subscribes to the
 * service's promo-changed event and applies the current promo both at construction and on each
 * change. Closing marks the promo as acknowledged, and a missing or acknowledged promo hides the
 * whole banner. The file also holds a combo box that lists the three out-of-range modes with
 * localized names.
 */
using GuiKit;
using GuiKit.Composited;
using GuiKit.Forms;

public sealed class PromoBanner : GuiKit.Composited.LinearLayout
{
    private GuiKit.Composited.Label iconLabel;
    private GuiKit.Composited.Label titleLabel;
    private GuiKit.Composited.Label subTitleLabel;
    private StaticLabel actionLabel;
    private GuiKit.Composited.Button closeButton;
    private string actionLink;

    public PromoBanner()
        : base(Orientation.Horizontal)
    {
        this.AutomationGroup = true;
        this.AutomationId = StringTable2.cca(-1952167076);
        this.Width = -1;
        this.Height = -2;
        this.Background = new Gradient(GuiTheme.ActiveTitleColor, GuiTheme.InactiveTitleColor, true);
        this.Gravity = Gravity.Left | Gravity.CenterVertical;
        this.Padding = new EdgeInsets(0, 7, 0, 7);
        this.Spacing = 5;
        // The labels start with built-in text and colours, and ShowPromo replaces the fields the
        // promo provides.
        this.InitSubViews = new GuiKit.Composited.View[]
        {
            this.iconLabel = new GuiKit.Composited.Label(StringTable2.cca(-1952099202))
            {
                Font = new Font(StringTable2.cca(-1952167091), 17, false),
                TextColor = new Color(0x247CFFu)
            },

            this.titleLabel = new GuiKit.Composited.Label(StringTable2.cca(-1952167041))
            {
                Width = -2,
                TextColor = GuiTheme.SuccessColor,
                Font = GuiTheme.BoldFont
            },

            this.subTitleLabel = new GuiKit.Composited.Label(StringTable2.cca(-1952167062))
            {
                Width = -2,
                TextColor = GuiTheme.SuccessColor,
                Font = GuiTheme.DefaultFont
            },

            this.actionLabel = new StaticLabel(StringTable2.cca(-1952167163))
            {
                MarginLeft = 20,
                MinWidth = 100,
                Gravity = Gravity.Left | Gravity.CenterVertical,
                Click = this.OpenLink
            },

            this.closeButton = new GuiKit.Composited.Button(string.Empty)
            {
                Image = new SelectDrawable(
                    new ImageDrawable(StringTable2.cca(-1952167115), Gravity.Left | Gravity.CenterVertical),
                    new ImageDrawable(StringTable2.cca(-1952166955), Gravity.Left | Gravity.CenterVertical), 
                    null, 
                    null, 
                    null, 
                    null, 
                    null, 
                    null, 
                    null),

                Width = 20,
                Height = 20,
                Click = () => UpdateService.Instance.SetPromoAcknowledged(true)
            }
        };

        // The close button only sets the acknowledged flag on the service. UpdatePromo hides the
        // banner because it checks that flag.
        UpdateService.Instance.AddPromoChanged(this.UpdatePromo);
        this.UpdatePromo();
    }

    /// <summary>
    /// ShowPromo may make the banner visible, and the acknowledged check afterwards overrides that,
    /// so an acknowledged promo stays hidden.
    /// </summary>
    private void UpdatePromo()
    {
        this.ShowPromo(UpdateService.Instance.PromoInfo);
        if (UpdateService.Instance.IsPromoAcknowledged())
        {
            this.Gone = true;
        }
    }

    /// <summary>
    /// A null promo hides the banner. Otherwise a missing icon leaves the previous glyph and colour
    /// in place, while a null title, subtitle or action text hides that label. The link is stored
    /// as given, even when it is null.
    /// </summary>
    private void ShowPromo(BannerInfo info)
    {
        if (info == null)
        {
            this.Gone = true;
            return;
        }
        
        this.Gone = false;
        if (info.Icon != null)
        {
            this.iconLabel.Text = info.Icon;
            // IconColor is parsed only when an icon is present.
            this.iconLabel.TextColor = GuiKit.Color.Parse(info.IconColor);
        }
        
        if (info.Title != null)
        {
            this.titleLabel.Text = info.Title;
        }

        this.titleLabel.Gone = info.Title == null;

        if (info.SubTitle != null)
        {
            this.subTitleLabel.Text = info.SubTitle;
        }

        this.subTitleLabel.Gone = info.SubTitle == null;

        if (info.ctaText != null)
        {
            this.actionLabel.Text = info.ctaText;
        }

        this.actionLabel.Gone = info.ctaText == null;

        this.actionLink = info.ctaLink;
    }

    /// <summary>
    /// This opens whatever link the last ShowPromo call stored.
    /// </summary>
    private void OpenLink()
    {
        Platform.OpenURL(this.actionLink);
    }
}

/// <summary>
/// The combo box lists Discard, Clamp and Slide in that order. FormatItem localizes these three
/// values and falls back to the enum name for any other value.
/// </summary>
internal sealed class OutOfRangeModeComboBox : ComboBox<Cantabile.Core.OutOfRangeMode>
{
    public OutOfRangeModeComboBox()
    {
        this.Width = 70;
        this.FormatItem = mode =>
        {
            switch (mode)
            {
                case Cantabile.Core.OutOfRangeMode.Clamp:
                    {
                        return Localizer.Localize(StringTable2.cca(-1952145435));
                    }

                case Cantabile.Core.OutOfRangeMode.Discard:
                    {
                        return Localizer.Localize(StringTable2.cca(-1952145511));
                    }

                case Cantabile.Core.OutOfRangeMode.Slide:
                    {
                        return Localizer.Localize(StringTable2.cca(-1952145521));
                    }

                default:
                    {
                        return mode.ToString();
                    }
            }
        };

        this.LoadItems = new Cantabile.Core.OutOfRangeMode[]
        {
            Cantabile.Core.OutOfRangeMode.Discard,
            Cantabile.Core.OutOfRangeMode.Clamp,
            Cantabile.Core.OutOfRangeMode.Slide
        };
    }
}
