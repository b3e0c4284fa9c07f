/*
 * Builds a welcome screen with an image, two labelled text fields, a checkbox, a Go button and a
 * row of three navigation buttons. Pressing Go disables the inputs and hands both field texts and
 * the checkbox state to AboutInfoFormatter.Instance.Setup along with a callback. A null string
 * passed to that callback counts as success and navigates to AboutView. Any other string is shown
 * as an error and the inputs are enabled again. The remaining buttons navigate to HelpPage or
 * LoginView, or open an external page.
 */
using GuiKit.Forms;
using GuiKit;
using GuiKit;

sealed class AccountView : HostedLayout
{
    public AccountView()
    {
        Gravity = Gravity.Center;
        Padding = new EdgeInsets(10);

        // The field assignments inside this array set _archtopOrHollowBody, _guitarDescription,
        // _go and _withSensors as the view tree is built. They are therefore non-null once the
        // constructor returns, which SetInputsEnabled and Go rely on.
        InitSubViews = new View[]
        {
            new ImageView(new Image("CantabileApp:Resources.GuitarEffectWelcome.png"))
            {
                Gravity = Gravity.CenterBottom,
                Width = -1,
                Height = -2,
                MarginTop = 20,
                MarginBottom = 30,
            },

            new Label(Localizer.Localize(StringTable2.Get(-1952111086))) { Font = GuiTheme.TitleFont },
            new Label() { Text = Localizer.Localize(StringTable2.Get(-1952111050)), MarginTop = 20 },

            new LinearLayout(Orientation.Horizontal)
            {
                MarginTop = 30,
                Spacing = 15,
                Width = -2,
                Height = -2,
                Gravity = Gravity.Bottom,
                InitSubViews = new View[]
                {
                    new GridLayout()
                    {
                        // Two column definitions, so the four children below fill the grid as
                        // label and text field pairs.
                        Columns = new GridMetrics[]
                        {
                            new GridMetrics { size = -2 },
                            new GridMetrics { size = -2 },
                        },
                        ColumnSpacing = 10,
                        RowSpacing = 10,
                        Height = -2,
                        Width = -2,
                        InitSubViews = new View[]
                        {
                            new Label(Localizer.Localize(StringTable2.Get(-1952100628))),
                            _archtopOrHollowBody = new TextField() { Width = 250 },

                            new Label(Localizer.Localize(StringTable2.Get(-1952112417))),
                            _guitarDescription = new TextField() { Width = 250 },
                        }
                    },

                    _go = new Button(Localizer.Localize(StringTable2.Get(-1952110970)))
                    {
                        // Go is the only handler in this view that reads the two text fields and
                        // the checkbox.
                        IsDefault = true,
                        Click = Go
                    }
                }
            },

            _withSensors = new CheckBox(Localizer.Localize(StringTable2.Get(-1952110929)))
            {
                MarginTop = 5,
                Checked = true,
                GravityOverride = Gravity.CenterBottom,
            },

            new Label() { Text = Localizer.Localize(StringTable2.Get(-1952110744)), MarginTop = 20, Font = GuiTheme.MediumFont, TextAlignment = Gravity.CenterBottom },

            new FrameLayout() 
            {
                Height = -1,
            },

            new TitleLabel(Localizer.Localize(StringTable2.Get(-1952113010))),

            new LinearLayout(Orientation.Horizontal)
            {
                Padding = new EdgeInsets(10),
                Height = 48,
                Spacing = 10,
                Width = -2,
                InitSubViews = new[]
                {
                    new Button(Localizer.Localize(StringTable2.Get(-1952112966))) { Click = OrderKit, Width=160 },
                    new Button(Localizer.Localize(StringTable2.Get(-1952110691))) { Click = Continue, Width=160 },
                    new Button(Localizer.Localize(StringTable2.Get(-1952110718))) { 
                        Click = () => Platform.OpenURL("http://www.vendor.example/get"),
                        Width=160
                    },
                }
            },
        };
    }

    /// <summary>
    /// Toggles all four inputs together, so fields cannot be edited and Go cannot be clicked again
    /// while a Setup call is still pending.
    /// </summary>
    void SetInputsEnabled(bool enabled)
    {
        _archtopOrHollowBody.Enabled = enabled;
        _guitarDescription.Enabled = enabled;
        _withSensors.Enabled = enabled;
        _go.Enabled = enabled;
    }

    void Go()
    {
        SetInputsEnabled(false);
        // The callback's string argument decides the outcome: null means success, and anything
        // else is an error message to display.
        AboutInfoFormatter.Instance.Setup(_archtopOrHollowBody.Text, _guitarDescription.Text, _withSensors.Checked, s =>
        {
            // The view may already have left its host by the time the callback runs. Returning
            // here leaves the inputs disabled.
            if (host == null)
                return;

            if (s != null)
            {
                MessageBox.Error(s);
                // Only the error path re-enables the inputs. On success the view is navigated away
                // with its inputs still disabled.
                SetInputsEnabled(true);
            }
            else
            {
                host.NavigateTo(new AboutView());
            }
        });
    }

    void OrderKit()
    {
        // HelpPage receives a factory that builds a new AccountView rather than a reference to
        // this one, so returning shows a fresh form with empty fields.
        host.NavigateTo(new HelpPage(() => new AccountView()));
    }

    void Continue()
    {
        host.NavigateTo(new LoginView());
    }

    TextField _archtopOrHollowBody;
    TextField _guitarDescription;
    CheckBox _withSensors;
    Button _go;
}
