/*
 * Lists the activated licenses and lets the user activate one, refresh the list through
 * RefreshLicenseInfo, or move to the help, login or update pages. The constructor either loads
 * local licenses at once or, when retrying, runs OnManage, which loads them and then starts an
 * asynchronous refresh. Activation and refresh share the _activating flag: once activation starts,
 * a pending refresh callback only re-enables its button. A successful activation either navigates
 * to a LicenseDialog or ends the host's modal loop with false.
 */
using System.Linq;

sealed class SelectionPage : HostedLayout
{
    /// <summary>
    /// Set by OnActivate and cleared by OnManage. The refresh callback reads it to skip rebuilding
    /// the list and showing errors while an activation is under way.
    /// </summary>
    bool _activating;
    GuiKit.Forms.ListView<LicenseInfo> _list;
    GuiKit.Forms.Button _btnOK;
    GuiKit.Forms.Button _btnRetry;

    public SelectionPage(bool retrying)
    {
        // Layout
        Gravity = GuiKit.Gravity.CenterH;
        Padding = new GuiKit.EdgeInsets(10);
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
            new GuiKit.Forms.Label(Localizer.Localize("This copy of Cantabile is licensed to:"))
            {
                Font = GuiTheme.TitleFont
            },
            _list=new GuiKit.Forms.ListView<LicenseInfo>()
            {
                MarginTop = 15,
                Width = 400,
                Height=105,
                LoadColumns=new GuiKit.Forms.ListViewColumn[]
                {
                    new GuiKit.Forms.ListViewColumn(Localizer.Localize("Activated licenses"),370,0, GuiKit.Gravity.Left),
                },
                FormatItem= (item,col)=>FormatLicense(item),
                SelectionChanged=OnSelectionChanged,
                DoubleClick=OnActivate
            },
            new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
            {
                MarginTop = 10,
                Spacing=10,
                Width = -2,
                InitSubViews = new GuiKit.Forms.View[]
                {
                    _btnOK=new GuiKit.Forms.Button(Localizer.Localize(Knowledge.OK))
                    {
                        Width=160,
                        Click=OnActivate,
                        IsDefault=true,
                    },
                    _btnRetry=new GuiKit.Forms.Button(Localizer.Localize(Knowledge.Retry))
                    {
                        Width=160,
                        Click=OnManage
                    }
                }
            },

            new GuiKit.Forms.Label(string.Empty)
            {
                Text = Localizer.Localize("To change the licensed user you will need to activate another license with a valid email address and license numbers:"),
                Font = GuiTheme.MediumFont,
                TextAlignment = GuiKit.Gravity.Top|GuiKit.Gravity.CenterH,
                MarginTop = 10,
            },

            new GuiKit.Forms.FrameLayout() { Height=-1 },

            new GuiKit.Forms.TitleLabel(Localizer.Localize("Username and license numbers")),

            new GuiKit.Forms.LinearLayout(GuiKit.Orientation.Horizontal)
            {
                Padding = new GuiKit.EdgeInsets(10),
                Height=48,
                Spacing=10,
                Width = -2,
                InitSubViews = new GuiKit.Forms.View[]
                {
                    new GuiKit.Forms.Button(Localizer.Localize(Knowledge.Manage))
                    {
                        Width=160,
                        Click=OnShowHelp
                    },
                    new GuiKit.Forms.Button(Localizer.Localize("Purchase..."))
                    {
                        Click=OnLogin,
                        Width=160,
                    },
                    new GuiKit.Forms.Button(Localizer.Localize(Knowledge.Cancel))
                    {
                        Click = ()=>GuiKit.Platform.OpenURL(Knowledge.UpdateUrl),
                        Width=160,
                    }
                }
            },
        };

        if (retrying)
        {
            // OnManage already loads local licenses and refreshes the list, so returning here
            // avoids doing that twice.
            OnManage();
            return;
        }

        AboutInfoFormatter.Instance.LoadLocalLicenses();
        RefreshListOfLicenses();
    }

    void RefreshListOfLicenses()
    {
        // Existing rows are cleared before the current license collection is assigned.
        _list.Items.Clear();

        _list.LoadItems = AboutInfoFormatter.Instance.Licenses;
        // Preselects the license whose Id matches the host controller's license id. If none
        // matches, the selection is null.
        _list.SelectedItem = AboutInfoFormatter.Instance.Licenses.FirstOrDefault(x => x.Id == HostController.GetInstance().GetLicenseId());
        // Called directly so the OK button's enabled state follows the selection just set. A null
        // selection leaves OK disabled.
        OnSelectionChanged();
    }

    string FormatLicense(LicenseInfo license)
    {
        if (license.SubscriptionExpiry.HasValue)
        {
            // SubscriptionExpiry holds Unix milliseconds and is converted before comparing with
            // the build timestamp.
            var expiry = UnixTime.FromUnixMilliseconds(license.SubscriptionExpiry.Value);
            // For example, a license named "Studio" whose expiry is earlier than the build
            // timestamp is shown as "Studio (Evaluation Expired)". With no expiry, or a later one,
            // only the name is shown.
            if (BuildInfo3.BuildTimestamp > expiry)
            {
                return string.Format("{0} (Evaluation Expired)", license.Name);
            }
        }
        return license.Name;
    }

    void OnSelectionChanged()
    {
        _btnOK.Enabled = _list.SelectedItem != null;
    }

    void OnActivate()
    {
        var item = _list.SelectedItem;
        // A double-click or OK with nothing selected does nothing.
        if (item == null)
            return;

        // Set before the asynchronous call so a refresh callback still pending from OnManage stops
        // after re-enabling Retry.
        _activating = true;

        // Disable UI to prevent duplicae activations
        _list.Enabled = false;
        _btnOK.Enabled = false;

        // A null error in the callback means the license was accepted.
        AboutInfoFormatter.Instance.ValidateUserInfo(item, (error) =>
        {
            if (error == null)
            {
                var licenseInfo = AppInfo.GetCurrentHost();
                // A LicenseDialog is shown only when there is a current host, it has a trial
                // expiry, and verification is required. Otherwise the page simply closes.
                if (licenseInfo != null && licenseInfo.TrialExpiry.HasValue && AboutInfoFormatter.Instance.IsVerificationRequired())
                {
                    host.NavigateTo(new LicenseDialog(licenseInfo));
                    return;
                }
                host.EndModal(false);
            }
            else
            {
                // On failure the error is shown and the list and OK button are enabled again, so
                // another license can be chosen.
                GuiKit.MessageBox.Error(error);
                _btnOK.Enabled = true;
                _list.Enabled = true;
            }
        });
    }

    /// <summary>
    /// Disables Retry until the asynchronous refresh answers. Clearing _activating lets this
    /// refresh's result update the list.
    /// </summary>
    void OnManage()
    {
        AboutInfoFormatter.Instance.LoadLocalLicenses();
        RefreshListOfLicenses();
        _btnRetry.Enabled = false;
        _activating = false;

        AboutInfoFormatter.Instance.RefreshLicenseInfo((error) =>
        {
            if (_activating)
            {
                _btnRetry.Enabled = true;
                return;
            }

            // Stops if the page no longer has a host when the callback runs.
            if (host == null)
                return;

            if (error != null)
            {
                GuiKit.MessageBox.Error(string.Format(Localizer.Localize("Failed to load licensed users : {0}"), error));
            }
            else
            {
                RefreshListOfLicenses();
            }

            // Retry is re-enabled after both the error and the success paths.
            _btnRetry.Enabled = true;
        });
    }

    void OnShowHelp()
    {
        // The help page's factory builds a non-retrying SelectionPage, so coming back from help
        // reloads local licenses.
        host.NavigateTo(new HelpPage(() => new SelectionPage(false)));
    }

    void OnLogin()
    {
        host.NavigateTo(new LoginView());
    }
}
