/*
 * Builds an options page of checkboxes and a text field, loads them from the shell and
 * HostController settings, and writes them back on apply. CreateLayout must run before OnDidLoad
 * and ApplyChanges, because the control fields are assigned only inside its initializer. The
 * network MIDI section is always built, but it is hidden and skipped on apply unless both the
 * edition flag check and the legacy audio system check pass. TransposeDialog is one shared dialog
 * that edits the transpose value of the current song's first entry point while it is visible.
 */
using System;
using GuiKit;
using GuiKit.Forms;

sealed class PreferencesPage : OptionsPage
{
    CheckBox chkShowEnvironmentPortsInRacks;
    CheckBox chkShowLoopBackPorts;
    CheckBox chkDefaultSoloOn;
    CheckBox chkPreventPowerSuspend;
    CheckBox chkPreventMonitorSuspend;
    CheckBox chkAdjustRtpLatency;
    TextField txtPrefixes;

    public PreferencesPage()
        : base(Localizer.Localize(StringTable2.cca(-1952148927)))
    {
    }



    /// <summary>
    /// Copies the current settings into the checkboxes. The network MIDI controls are not touched
    /// here, because CreateLayout already set them from the network server.
    /// </summary>
    public override void OnDidLoad()
    {
        var jumpSettings = AppHost.Shell;
        chkPreventMonitorSuspend.Checked = jumpSettings.PreventMonitorSuspend;
        chkPreventPowerSuspend.Checked = jumpSettings.PreventPowerSuspend;
        chkShowEnvironmentPortsInRacks.Checked = HostController.GetInstance().ShowEnvironmentPortsInRacks;
        chkShowLoopBackPorts.Checked = HostController.GetInstance().ShowLoopBackPorts;
        chkDefaultSoloOn.Checked = HostController.GetInstance().DefaultSoloControlOn;
    }



    public override void ApplyChanges()
    {
        var jumpSettings = AppHost.Shell;
        jumpSettings.PreventMonitorSuspend = chkPreventMonitorSuspend.Checked;
        jumpSettings.PreventPowerSuspend = chkPreventPowerSuspend.Checked;
        HostController.GetInstance().ShowEnvironmentPortsInRacks = chkShowEnvironmentPortsInRacks.Checked;
        HostController.GetInstance().ShowLoopBackPorts = chkShowLoopBackPorts.Checked;
        HostController.GetInstance().DefaultSoloControlOn = chkDefaultSoloOn.Checked;

        // Uses the same condition that hides the network section in CreateLayout, so hidden
        // controls are never applied.
        if (AppInfo.HasEdition(FeatureFlag.NetworkMidi) && AudioEngine.IsLegacySystem())
        {
            // A null prefix list is treated as empty, which gives an empty string to compare
            // against the text field.
            var currentPrefixes = string.Join(StringTable2.cca(-1952098150), HostController.GetInstance().GetNetworkServer().Prefixes ?? new string[0]);
            // The server is written only when the prefix text or the enabled state differs, so an
            // unedited page leaves it untouched.
            if (currentPrefixes != txtPrefixes.Text || chkAdjustRtpLatency.Checked != HostController.GetInstance().GetNetworkServer().Enabled)
            {
                HostController.GetInstance().GetNetworkServer().Enabled = chkAdjustRtpLatency.Checked;
                // The text is split on ';', so "a;b" becomes two prefixes; an empty field yields
                // one empty string rather than an empty array.
                HostController.GetInstance().GetNetworkServer().Prefixes = txtPrefixes.Text.Split(';');
            }
        }
    }

    public override GuiKit.Forms.View CreateLayout()
    {
        bool network_midi_ports_supported = AppInfo.HasEdition(FeatureFlag.NetworkMidi) && AudioEngine.IsLegacySystem();
        var layout = new LinearLayout(Orientation.Vertical);

        layout.Padding = new EdgeInsets(20, -5, 10, 10);
        // Controls are assigned to their fields inside this array initializer, the only place
        // those fields get set. The environment-ports checkbox is hidden when the edition lacks
        // that flag.
        layout.InitSubViews = new View[]
        {
            new SectionHeader(Localizer.Localize(StringTable2.cca(-1952148883))),
            chkShowEnvironmentPortsInRacks = new CheckBox(Localizer.Localize(StringTable2.cca(-1952148894))){ Gone = !AppInfo.HasEdition(FeatureFlag.EnvironmentPorts) },
            chkShowLoopBackPorts = new CheckBox(Localizer.Localize(StringTable2.cca(-1952148952))),
            chkDefaultSoloOn = new CheckBox(Localizer.Localize(StringTable2.cca(-1952148787))),
            new SectionHeader(Localizer.Localize(StringTable2.cca(-1952148761))),
            chkPreventPowerSuspend = new CheckBox(Localizer.Localize(StringTable2.cca(-1952148849))),
            chkPreventMonitorSuspend = new CheckBox(Localizer.Localize(StringTable2.cca(-1952148814))),
            new SectionHeader(Localizer.Localize(StringTable2.cca(-1952148663))){ Gone = !network_midi_ports_supported },
            new LinearLayout(Orientation.Horizontal)
            {
                Gone = !network_midi_ports_supported,
                Width = LinearLayout.Fill,
                Height = LinearLayout.Wrap,
                InitSubViews = new View[]
                {
                    chkAdjustRtpLatency = new CheckBox(Localizer.Localize(StringTable2.cca(-1952148635))){Checked = HostController.GetInstance().GetNetworkServer().Enabled},
                    new Label(string.Empty){ Width = LinearLayout.Fill },
                    new HyperlinkLabel(Localizer.Localize(StringTable2.cca(-1952148728)))
                    {
                        // Wrap width, with the filling empty label before it, pushes the link to
                        // the right edge of the row.
                        Width = LinearLayout.Wrap,
                        TextAlignment = Gravity.Right | Gravity.Middle,
                        URL = StringTable2.cca(-1952148686)
                    },
                }
            },
            new Label(Localizer.Localize(StringTable2.cca(-1952148490))){ Gone = !network_midi_ports_supported, Width = LinearLayout.Fill },
            txtPrefixes = new TextField()
            {
                Gone = !network_midi_ports_supported,
                Text = string.Join(StringTable2.cca(-1952098150), HostController.GetInstance().GetNetworkServer().Prefixes ?? new string[0]),
                Width = LinearLayout.Fill
            },
            new SectionHeader(Localizer.Localize(StringTable2.cca(-1952148579))),
            CreateProcRow(Localizer.Localize(StringTable2.cca(-1952148603)), Localizer.Localize(StringTable2.cca(-1952148556)), () =>
            {
                // Registers the file type for the running executable's path. A result of 0 means
                // success, and any other code is shown in the error message.
                int result = HostController.GetInstance().GetConsoleLog().RegisterFileType(Environment.ProcessPath);
                if (result == 0)
                    MessageBox.Information(Localizer.Localize(StringTable2.cca(-1952150231)));
                else
                    MessageBox.Error(string.Format(Localizer.Localize(StringTable2.cca(-1952150071)), result));
            }),
            CreateProcRow(Localizer.Localize(StringTable2.cca(-1952149380)), Localizer.Localize(StringTable2.cca(-1952149399)), () =>
            {
                int result = HostController.GetInstance().GetConsoleLog().UnregisterFileType(Environment.ProcessPath);
                if (result == 0)
                    MessageBox.Information(Localizer.Localize(StringTable2.cca(-1952150123)));
                else
                    MessageBox.Error(string.Format(Localizer.Localize(StringTable2.cca(-1952150091)), result));
            }),
        };

        return layout;
    }

    /// <summary>
    /// Builds one row of a 120-wide action button followed by its description; the fixed width
    /// keeps the buttons of both rows the same size.
    /// </summary>
    View CreateProcRow(string s1, string s2, Action action)
    {
        return new LinearLayout(Orientation.Horizontal)
        {
            Height = LinearLayout.Wrap,
            MarginTop = 5,
            MarginBottom = 5,
            Spacing = 10,
            Gravity = Gravity.Middle,
            InitSubViews = new View[]
            {
                new Button(s1) { Click = action, Width = 120 },
                new Label(s2),
            }
        };

    }
}

public sealed class TransposeDialog : Dialog
{
    IntegerSpinnerField transposeField;
    ///<summary>If we're updating the UI in response to change in the clip - we don't want to treat the UI changes as something to send back to the clip</summary>
    bool ignoreUI;
    /// <summary>
    /// Set while the field is being updated from the clip, so OnChanged does not write that value
    /// back. It starts true so nothing is written before the first sync.
    /// </summary>
    bool ignoreUIEntirely;
    SongProject workingClip;
    static TransposeDialog _instance;

    public TransposeDialog()
    {
        ignoreUIEntirely = true;
        Title = Localizer.Localize(StringTable2.cca(-1952065429));
        EscapeKeyCloses = true;
        Content = new LinearLayout(Orientation.Vertical)
        {
            Spacing = 5,
            Padding = new EdgeInsets(10),
            InitSubViews = new View[]
            {
                new Label(Localizer.Localize(StringTable2.cca(-1952090759))),
                transposeField = new IntegerSpinnerField() { Changed = OnChanged },
                new Button(StringTable2.cca(-1952090784)) { IsDefault = true, GravityOverride = Gravity.Right },
            },
        };
    }

    public override void OnClose()
    {
        Hide();
    }

    public override void OnOK()
    {
        Hide();
    }

    void OnChanged()
    {
        // With no clip the field is disabled, and there is nothing to write to.
        if (workingClip == null)
            return;

        if (ignoreUIEntirely)
            return;
        // Guards the write: if the clip reports the change back through OnClipChanged during it,
        // the field is not reset.
        ignoreUI = true;
        workingClip.GetFirstEntryPoint().Transpose = transposeField.GetIntValue();
        ignoreUI = false;
    }

    void OnClipChanged()
    {
        if (ignoreUI)
            return;

        // Makes OnChanged ignore any Changed raised by SetIntValue, so the clip is not rewritten
        // with its own value.
        ignoreUIEntirely = true;

        if (workingClip != null)
        {
            transposeField.Enabled = true;
            transposeField.SetIntValue(workingClip.GetFirstEntryPoint().Transpose);
        }
        else
        {
            transposeField.Enabled = false;
            transposeField.SetIntValue(0);
        }

        ignoreUIEntirely = false;
    }

    void SetWorkingClip(SongProject clip)
    {
        // The handler is detached from the old clip before switching, so only the current clip
        // updates the field.
        if (workingClip != null)
            workingClip.GetFirstEntryPoint().RemoveTransposeChangedHandler(OnClipChanged);

        workingClip = clip;

        if (workingClip != null)
            workingClip.GetFirstEntryPoint().AddTransposeChangedHandler(OnClipChanged);

        // Syncs the field right away, since no change event has fired for the new clip.
        OnClipChanged();
    }



    void OnSelectedClipChanged(SongProject clip)
    {
        // The argument is ignored; the current song is read from HostController instead.
        SetWorkingClip(HostController.GetInstance().GetCurrentSong());
    }

    protected override void OnWillAppear()
    {
        base.OnWillAppear();
        // Document switches are followed only while the dialog is visible; OnDidDisappear removes
        // this handler and detaches from the clip.
        HostController.GetInstance().AddDocumentSwitchedHandler(OnSelectedClipChanged);
        SetWorkingClip(HostController.GetInstance().GetCurrentSong());
    }

    protected override void OnDidDisappear()
    {
        base.OnDidDisappear();
        HostController.GetInstance().RemoveDocumentSwitchedHandler(OnSelectedClipChanged);
        // Clearing the clip removes its transpose handler and disables the field.
        SetWorkingClip(null);
    }


    public static void CloseShared()
    {
        if (_instance != null)
            _instance.Hide();
    }

    public static void ShowShared()
    {
        if (_instance == null)
        {
            _instance = new TransposeDialog();
            _instance.Owner = AppHost.Shell;
            _instance.Placement = AppHost.Shell.TransposeDialogPlacement;
            // Registered once, together with the instance, so the shell's save stores the dialog's
            // current placement.
            AppHost.Shell.RegisterBeforeSave(() =>
            {
                AppHost.Shell.TransposeDialogPlacement = _instance.Placement;
            });
        }

        _instance.Show();
        _instance.Activate();
    }
}
