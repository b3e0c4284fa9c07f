/*
 * Builds an options page for plugin settings: a plugin search path, a presets folder and a
 * scan-on-startup flag. CreateLayout creates the controls, seeds them from the command router
 * returned by HostController, and stores them in fields. OnDidLoad and ApplyChanges read those
 * fields, so they depend on CreateLayout having run first. ApplyChanges writes the edited values
 * back to the same router object. Two Browse buttons open a folder picker and put the chosen
 * folder into the matching text field.
 */
using GuiKit;
using GuiKit.Forms;

internal sealed class PluginOptionsPage : OptionsPage
{
    public PluginOptionsPage()
        : base(Localizer.Localize(Resources.Strings.OptionsVst.Title))
    {
    }

    TextField _vstPluginPath;
    TextField _presetsFolder;
    CheckBox _scanOnStartup;

    /// <summary>
    /// Copies the current control values into the router settings. The plugin path is assigned only
    /// when its text differs, while the scan flag and the presets folder are assigned every time,
    /// even when unchanged.
    /// </summary>
    public override void ApplyChanges()
    {
        var settings = HostController.GetInstance().GetCommandRouter();

        if (settings.VstPluginPath != _vstPluginPath.Text)
            settings.VstPluginPath = _vstPluginPath.Text;

        settings.ScanOnStartup = _scanOnStartup.Checked;

        settings.PresetsFolder = _presetsFolder.Text;
    }

    public override void OnDidLoad()
    {
        // Apply suggested defaults (only during setup)
        if (string.IsNullOrEmpty(_vstPluginPath.Text) && OptionsDialog.WizardMode)
        {
            // This runs only in wizard mode and only when the path field is empty, so an existing
            // path is never overwritten here.
            _vstPluginPath.Text = NativeSession.GetNativeVersion();
        }

        base.OnDidLoad();
    }

    public override View CreateLayout()
    {
        return new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(20, -5, 10, 10),
            InitSubViews = new View[]
            {
                // VST Plugins header
				new SectionHeader(Localizer.Localize(Resources.Strings.OptionsVst.PluginsHeader)),

                // VST path label
				new Label(Localizer.Localize(Resources.Strings.OptionsVst.PathLabel)),

                // VST Path Textbox
                (_vstPluginPath=new TextField()
                {
                    Width=-1,
                    MarginTop=5,
                    Text=HostController.GetInstance().GetCommandRouter().VstPluginPath,
                }),

                // "Scan on startup" and "Browse" button
                new LinearLayout(Orientation.Horizontal)
                {
                    Width=-1,
                    Height=-2,
                    Spacing=5,
                    GravityOverride=Gravity.Right,
                    MarginTop=5,
                    InitSubViews = new View[]
                    {
                        // Scan on startup
                        (_scanOnStartup=new CheckBox(Localizer.Localize(Resources.Strings.OptionsVst.ScanOnStartLabel))
                        {
                            Checked=HostController.GetInstance().GetCommandRouter().ScanOnStartup,
                            Weight=1,
                            Width=-1,
                            Visible=!OptionsDialog.WizardMode,
                        }),

                        // Browse button
                        new Button(Localizer.Localize(Resources.Strings.SharedButtonLabels.Browse))
                        {
                            Click=OnBrowseVstPlugins
                        },
                    }
                },

                // Plugin Data header
				new SectionHeader(Localizer.Localize(Resources.Strings.OptionsVst.PresetsHeader)), 

                // VST Data path label
				new Label(Localizer.Localize(Resources.Strings.OptionsVst.PresetsLabel)),

                // VST Data Path Textbox
                (_presetsFolder=new TextField()
                {
                    Width=-1,
                    MarginTop=5,
                    Text=HostController.GetInstance().GetCommandRouter().PresetsFolder,
                }),

                // Browse button
                new LinearLayout(Orientation.Horizontal){
                    Width=-2,
                    Height=-2,
                    Spacing=5,
                    GravityOverride=Gravity.Right,
                    MarginTop=5,
                    InitSubViews = new View[]{
                        new Button(Localizer.Localize(Resources.Strings.SharedButtonLabels.Browse))
                        {
                            Click=OnBrowseVstData,
                        },
                    }
                },

                new CenteredLabel(Localizer.Localize(Resources.Strings.SharedHeaderFooters.TipHeader)) { Gone=!OptionsDialog.WizardMode },
            }
        };
    }

    void OnBrowseVstPlugins()
    {
        var f = new FolderDialog()
        {
            Title = Localizer.Localize(Resources.Strings.OptionsVst.BrowseFolderPromptVst),
        };

        // When Prompt returns false, nothing changes.
        if (f.Prompt())
        {
            // A blank or whitespace field takes the chosen folder as is. Otherwise the folder is
            // appended after a semicolon, so the field holds a semicolon-separated list. Example:
            // "C:\A" plus a picked "C:\B" gives "C:\A;C:\B".
            if (string.IsNullOrWhiteSpace(_vstPluginPath.Text))
            {
                _vstPluginPath.Text = f.Folder;
            }
            else
            {
                _vstPluginPath.Text = _vstPluginPath.Text + ";" + f.Folder;
            }
            // Focus moves to the field so the updated list can be seen or edited at once.
            _vstPluginPath.TakeFocus();
        }
    }

    /// <summary>
    /// Unlike the plugin path, the presets folder holds a single folder: a confirmed choice
    /// replaces the field text outright.
    /// </summary>
    void OnBrowseVstData()
    {
        var f = new FolderDialog()
        {
            Title = Localizer.Localize(Resources.Strings.OptionsVst.BrowseFolderPromptPresets),
        };

        if (f.Prompt())
        {
            _presetsFolder.Text = f.Folder;
            _presetsFolder.TakeFocus();
        }
    }
}
