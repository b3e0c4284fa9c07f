/*
 * Options page for startup and exit settings. CreateLayout builds the controls and assigns the
 * fields, OnDidLoad copies the current values from AppHost.Shell into them, and ApplyChanges
 * writes them back, so the layout must exist before either runs. The startup mode is stored as the
 * selected radio index cast to and from StartupSongKind, so radio button order and enum order must
 * agree. Clicking a radio button updates the reload checkboxes, and editing the path field, Last
 * Used or Browse selects the load-from-file mode.
 */
using GuiKit;
using GuiKit.Forms;

sealed class StartupOptionsPage : OptionsPage
{
    public StartupOptionsPage()
        : base(Localizer.Localize("Song Files"))
    {
    }

    /// <summary>
    /// These stay null until CreateLayout runs.
    /// </summary>
    ViewGroup m_grpStartupMode;
    TextField m_txtStartupSong;
    CheckBox m_chkExitPrompt;
    CheckBox m_chkEscExit;
    CheckBox m_chkReloadFromSetList;
    CheckBox m_chkAlwaysPromptReloadSetList;

    public override void OnDidLoad()
    {
        var app = AppHost.Shell;

        // Get current values
        m_txtStartupSong.Text = app.StartupSongFile;
        // The enum value is used directly as a radio position, so value 1 selects the second
        // button, "Load song list from file".
        m_grpStartupMode.SelectedRadioIndex = (int)app.StartupSong;
        // The setting is stored negated, so the checkbox shows its inverse here and ApplyChanges
        // inverts it back.
        m_chkReloadFromSetList.Checked = !app.DontReloadSetList;
        m_chkAlwaysPromptReloadSetList.Checked = app.PromptReloadSetList;
        m_chkExitPrompt.Checked = app.PromptBeforeExit;
        m_chkEscExit.Checked = app.EscapeKeyExits;
    }

    public override void ApplyChanges()
    {
        // Store values
        var app = AppHost.Shell;
        // Reverse of the cast in OnDidLoad: the selected position becomes the enum value.
        app.StartupSong = (AppHost.StartupSongKind)m_grpStartupMode.SelectedRadioIndex;
        app.StartupSongFile = m_txtStartupSong.Text;
        app.DontReloadSetList = !m_chkReloadFromSetList.Checked;
        app.PromptReloadSetList = m_chkAlwaysPromptReloadSetList.Checked;
        app.PromptBeforeExit = m_chkExitPrompt.Checked;
        app.EscapeKeyExits = m_chkEscExit.Checked;
    }


    public override View CreateLayout()
    {
        // Build the page
        var layout = new LinearLayout(Orientation.Vertical) { Padding = new EdgeInsets(20, -5, 10, 10) };
        // The six radio buttons take indexes 0 to 5 in this order; the last two, and both reload
        // checkboxes, are hidden when the Advanced edition is missing.
        layout.InitSubViews = new View[]
        {
            new SectionHeader(Localizer.Localize("Startup")),
            new Label(Localizer.Localize("When Cantabile starts:")) { MarginBottom = 10 },

            new LinearLayout(Orientation.Horizontal)
            {
                Height = -2,
                MarginBottom = 15,
                InitSubViews = new View[]
                {
                    m_grpStartupMode = new LinearLayout(Orientation.Vertical)
                    {
                        Height = -2,
                        Width = -2,
                        RadioGroup = true,
                        InitSubViews = new View[]
                        {
                            new RadioButton(Localizer.Localize("&Continue with last used song list")) { Click = StartupModeClicked },
                            new RadioButton(Localizer.Localize("Load song list from &file:")) { Click = StartupModeClicked },
                            new RadioButton(Localizer.Localize("Load whole folder as ad-hoc song list")) { Click = StartupModeClicked },
                            new RadioButton(Localizer.Localize("Display an empty song &list")) { Click = StartupModeClicked },
                            new RadioButton(Localizer.Localize("Load &empty liveset")) { Gone = !AppInfo.HasEdition(FeatureFlag.Advanced), Click = StartupModeClicked },
                            new RadioButton(Localizer.Localize("Load liveset from file")) { Gone = !AppInfo.HasEdition(FeatureFlag.Advanced), Click = StartupModeClicked },

                            m_chkReloadFromSetList = new CheckBox(Localizer.Localize("&Reload list from song files")) { Gone = !AppInfo.HasEdition(FeatureFlag.Advanced) },
                            m_chkAlwaysPromptReloadSetList = new CheckBox(Localizer.Localize("&Prompt before reloading song files")) { Gone = !AppInfo.HasEdition(FeatureFlag.Advanced), MarginLeft = 20 },
                        },
                    },

                    new LinearLayout(Orientation.Vertical)
                    {
                        Width = -1,
                        Spacing = 5,
                        InitSubViews = new View[]
                        {
                            m_txtStartupSong = new TextField()
                            {
                                Width = -1,
                                MarginLeft = -50,
                                Changed = TextFieldChanged,
                            },

                            new LinearLayout(Orientation.Horizontal)
                            {
                                Width = -2,
                                Height = -2,
                                Spacing = 5,
                                GravityOverride = Gravity.Right,
                                InitSubViews = new View[]
                                {
                                    new Button(Localizer.Localize("Last Used")) {
                                        // Enabled only if a current song exists and has a
                                        // non-empty path, checked once when the page is built;
                                        // LastUsedClicked relies on this when it calls
                                        // GetCurrentSong without a null check.
                                        Click = LastUsedClicked,
                                        Enabled = HostController.GetInstance().GetCurrentSong() != null && !string.IsNullOrEmpty(HostController.GetInstance().GetCurrentSong().GetFilePath()),
                                    },
                                    new Button(Localizer.Localize("Browse")) { Click = BrowseClicked },
                                },
                            },
                        },
                    },
                },
            },

            new SectionHeader(Localizer.Localize(StringTable2.Get(-1952147271))),

            m_chkExitPrompt = new CheckBox(Localizer.Localize("&Warn before exiting when a song list is opened")),

            m_chkEscExit = new CheckBox(Localizer.Localize("&Escape key exits Cantabile")),
        };

        return layout;
    }

    void StartupModeClicked()
    {
        // File options?
        m_chkAlwaysPromptReloadSetList.Enabled = m_chkReloadFromSetList.Enabled = m_grpStartupMode.SelectedRadioIndex < 4;
        // Reaching a song list mode always re-checks reload, whatever was chosen before.
        if (m_chkReloadFromSetList.Enabled)
            m_chkReloadFromSetList.Checked = true;
    }

    /// <summary>
    /// Editing the path selects mode 1, and so does filling it from Last Used or Browse.
    /// </summary>
    void TextFieldChanged()
    {
        m_grpStartupMode.SelectedRadioIndex = 1;
    }

    void LastUsedClicked()
    {
        m_txtStartupSong.Text = HostController.GetInstance().GetCurrentSong().GetFilePath();
        m_grpStartupMode.SelectedRadioIndex = 1;
    }

    void BrowseClicked()
    {
        var dlg = new GuiKit.FileDialog();
        // The dialog opens in the songs folder, with one filter made of a localized label and a
        // pattern from the string table.
        dlg.Directory = HostController.GetInstance().GetSongsFolder();
        dlg.LoadFileTypes = new string[] { Localizer.Localize("All Song Files"), StringTable2.Get(-1952089633) };
        // A cancelled dialog leaves the path and mode unchanged.
        if (!dlg.PromptOpen())
            return;

        m_txtStartupSong.Text = dlg.FileName;
        m_grpStartupMode.SelectedRadioIndex = 1;
    }
}
