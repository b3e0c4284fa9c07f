/*
 * Builds a sign-in screen that collects an email plus either a serial number or, when the license
 * check box is ticked, an account password, and validates them through
 * AboutInfoFormatter.Instance. Pressing validate disables every input. It then either requests the
 * serial with email and password, whose answer arrives in OnSerialReceived, or goes straight to
 * Complete with the typed serial. Complete validates the pair and, on success, moves the host to a
 * SelectionPage. An error on either path shows a message box and re-enables the inputs, so they
 * stay disabled only while a request is pending or after success.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class LoginView : HostedLayout
{
    /// <summary>
    /// These references are assigned inside the constructor's initializer so that the handlers
    /// below can read and toggle the controls once the layout exists.
    /// </summary>
    TextField txtEmail;
    Label lblMessage;
    TextField txtSerial;
    PasswordField pwdPassword;
    CheckBox chkHasLicense;
    Button btnValidate;

    public LoginView()
    {
        Gravity = Gravity.HCenter;
        Padding = new EdgeInsets(10);

        InitSubViews = new View[]
        {
            new ImageView(new Image("Resources/Logo.png")) { Gravity = Gravity.Bottom | Gravity.HCenter, Width = -1, Height = -2, MarginTop = 20, MarginBottom = 30 },
            new Label(Localizer.Localize(StringTable2.Get(-1952112573))) { Font = GuiTheme.TitleFont },
            new Label(string.Empty) { Text = Localizer.Localize(StringTable2.Get(-1952112542)), MarginTop = 20 },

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
                        // Two columns, so the children below fill the grid in order. The password
                        // field follows the serial field and starts gone, and HasLicenseClicked
                        // swaps the two so that only one shows at a time.
                        Columns = new GridMetrics[] { new GridMetrics() { size = -2 }, new GridMetrics() { size = -2 }, },
                        ColumnSpacing = 10,
                        RowSpacing = 10,
                        Height = -2,
                        Width = -2,

                        InitSubViews = new View[]
                        {
                            new Label(Localizer.Localize(StringTable2.Get(-1952112417))),
                            txtEmail = new TextField() { Width = 250, Text = AboutInfoFormatter.Instance.GetEmail() },
                            lblMessage = new Label(Localizer.Localize(StringTable2.Get(-1952112443))),
                            txtSerial = new TextField() { Width = 250 },
                            pwdPassword = new PasswordField() { Width = 250, Gone = true },
                            new Label(string.Empty),
                            chkHasLicense = new CheckBox(Localizer.Localize(StringTable2.Get(-1952112399))) { Click=()=> HasLicenseClicked() },
                        }
                    },
                    btnValidate = new Button(Localizer.Localize(StringTable2.Get(-1952083314))) { IsDefault = true, Click = ()=>OnValidateClicked(), MarginTop = -28 }
                }
            },

            new FrameLayout() { Height = -1 },
            new TitleLabel(Localizer.Localize(StringTable2.Get(-1952113010))),
            new LinearLayout(Orientation.Horizontal)
            {
                Padding = new EdgeInsets(10),
                Height = 48,
                Spacing = 10,
                Width = -2,
                InitSubViews = new View[]
                {
                    new Button(Localizer.Localize(StringTable2.Get(-1952112966))) { Click=()=>OnHelpClicked(), Width = 160 },
                    new Button(Localizer.Localize(StringTable2.Get(-1952112486))) { Width = 160, Click=()=>OnAccountClicked() },
                    new Button(Localizer.Localize(StringTable2.Get(-1952112821))) { Click=()=> Platform.OpenURL("http://store.example/r.php?id=buy"), Width=160 }
                }
            },
        };
    }

    /// <summary>
    /// Switches every input and the validate button together. It is called with false before a
    /// request, and with true after any error so the user can retry.
    /// </summary>
    void EnableFields(bool enabled)
    {
        txtEmail.Enabled = enabled;
        txtSerial.Enabled = enabled;
        pwdPassword.Enabled = enabled;
        btnValidate.Enabled = enabled;
        chkHasLicense.Enabled = enabled;
    }

    /// <summary>
    /// Final step of both validation paths. A non-null error string in the callback means failure.
    /// On success the fields stay disabled, because the host navigates to a SelectionPage.
    /// </summary>
    void Complete(string email, string serial)
    {
        AboutInfoFormatter.Instance.ValidateSerial(email, serial, (error) =>
        {
            if (error != null)
            {
                MessageBox.Error(error);
                EnableFields(true);
                return;
            }

            host.NavigateTo(new SelectionPage(false));
        });
    }

    void OnValidateClicked()
    {
        // Disabling first blocks repeat submissions while a request is pending.
        EnableFields(false);


        // When ticked, the serial box is hidden and the serial comes from the account lookup
        // instead. OnSerialReceived then passes it on to Complete.
        if (chkHasLicense.Checked)
        {
            // Look up the serial with the account password first
            AboutInfoFormatter.Instance.RequestSerial(txtEmail.Text, pwdPassword.Text, OnSerialReceived);
            return;
        }

        // Only the serial is trimmed; the email is passed as typed.
        Complete(txtEmail.Text, txtSerial.Text.Trim());
    }

    /// <summary>
    /// Keeps the form in step with the check box: checked shows the password field and hides the
    /// serial field, unchecked does the reverse. The label beside them switches between two table
    /// strings to match.
    /// </summary>
    void HasLicenseClicked()
    {
        txtSerial.Gone = chkHasLicense.Checked;
        pwdPassword.Gone = !chkHasLicense.Checked;
        lblMessage.Text = chkHasLicense.Checked ? Localizer.Localize(StringTable2.Get(-1952112460)) : Localizer.Localize(StringTable2.Get(-1952112443));
    }

    void OnHelpClicked()
    {
        // The help page gets a factory that builds a fresh LoginView rather than a reference to
        // this instance.
        host.NavigateTo(new HelpPage(() => new LoginView()));
    }

    void OnAccountClicked()
    {
        host.NavigateTo(new AccountView());
    }

    /// <summary>
    /// Callback for RequestSerial, with the same error handling as Complete. On success, the
    /// fetched serial is validated against the current email text, which cannot have changed
    /// because the fields are disabled.
    /// </summary>
    void OnSerialReceived(string error, string serial)
    {
        if (error != null)
        {
            MessageBox.Error(error);
            EnableFields(true);
            return;
        }

        Complete(txtEmail.Text, serial);
    }
}
