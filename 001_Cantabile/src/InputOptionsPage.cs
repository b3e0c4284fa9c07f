/*
 * Builds the input options page from the current shortcut, keyboard capture, mouse wheel, control
 * curve and list-wrapping settings, and writes the edited values back when the options are
 * applied. CreateLayout reads QuickController and HostController state into new controls and keeps
 * them in fields. ApplyChanges later reads those same fields, so CreateLayout must run first. Two
 * nested combo boxes translate between stored values and list items: one maps key bindings to
 * QuickController commands, the other maps gain curve names, with a placeholder entry for a
 * default curve the host does not list.
 */
using Cantabile;
using Cantabile.Util;
using GuiKit;
using GuiKit.Forms;
using System.Linq;

// Options page for shortcut keys, mouse wheel, control curves and list wrapping
internal sealed class InputOptionsPage : OptionsPage
{
    ShortcutComboBox _enterKey;
    ShortcutComboBox _spaceKey;
    ShortcutComboBox _tabKey;
    CheckBox _showMenu;
    ComboBox<KeyboardCaptureMode> _keyboardCaptureMode;
    ComboBox<MouseWheelMode> m_WheelSupport;
    CurveComboBox _primaryGainControlCurve;
    CurveComboBox _midiGainControlCurve;
    CurveComboBox _levelMeterControlCurve;
    CheckBox WrapAtEndOfSetListCheckBox;
    CheckBox WrapAtEndOfSongStatesCheckBox;
    CheckBox WrapAtEndOfRackStatesCheckBox;

    public InputOptionsPage() : base(Localizer.Localize(StringTable2.Get(-1952150680)))
    {
    }

    public override void OnDidLoad()
    {
        base.OnDidLoad();
    }

    /// <summary>
    /// Builds the page filled with the current settings. The labels are not in the string table, so
    /// they are named after the settings they stand for.
    /// </summary>
    public override View CreateLayout()
    {
        var host = HostController.GetInstance();
        var quick = AppHost.Shell.QuickController;
        // Both helpers prefix the setting name with "#InputOptions_" to form the localization key,
        // so "EnterKey" is looked up as "#InputOptions_EnterKey"; row wraps a control in a
        // labelled row and check creates a checkbox already set to the given value.
        System.Func<string, View, View> row = (name, control) => LabelledRow(Localizer.Localize("#InputOptions_" + name), control);
        System.Func<string, bool, CheckBox> check = (name, value) => new CheckBox(Localizer.Localize("#InputOptions_" + name)) { Checked = value };
        // Each control is assigned to its field as the view array is built, so the fields are
        // non-null only after this initializer has run. The wheel box forms its item labels the
        // same way, from "#InputOptions_Wheel" plus the enum value's name.
        var layout = new LinearLayout(Orientation.Vertical)
        {
            Padding = new EdgeInsets(20, -5, 10, 10),
            InitSubViews = new View[]
            {
                new SectionHeader(Localizer.Localize("#InputOptions_QuickController")),
                row("EnterKey", _enterKey = new ShortcutComboBox()),
                row("SpaceKey", _spaceKey = new ShortcutComboBox()),
                row("TabKey", _tabKey = new ShortcutComboBox()),
                _showMenu = check("ShowMenu", quick.ShowMenu),
                row("KeyboardCaptureMode", _keyboardCaptureMode = new ComboBox<KeyboardCaptureMode> { FormatItem = KeyboardCaptureModeName, LoadItems = (KeyboardCaptureMode[])System.Enum.GetValues(typeof(KeyboardCaptureMode)), SelectedItem = AppHost.Shell.KeyboardCaptureMode, Width = 200 }),
                new SectionHeader(Localizer.Localize("#InputOptions_MouseWheel")),
                row("WheelSupport", m_WheelSupport = new ComboBox<MouseWheelMode> { FormatItem = x => Localizer.Localize("#InputOptions_Wheel" + x), LoadItems = (MouseWheelMode[])System.Enum.GetValues(typeof(MouseWheelMode)), SelectedItem = host.MouseWheelMode, Width = 200 }),
                new SectionHeader(Localizer.Localize("#InputOptions_ControlCurves")),
                row("PrimaryGainControlCurve", _primaryGainControlCurve = new CurveComboBox(host.PrimaryGainControlCurveName)),
                row("MidiGainControlCurve", _midiGainControlCurve = new CurveComboBox(host.MidiGainControlCurveName)),
                row("LevelMeterControlCurve", _levelMeterControlCurve = new CurveComboBox(host.LevelMeterControlCurveName)),
                new SectionHeader(Localizer.Localize("#InputOptions_SetListControls")),
                WrapAtEndOfSetListCheckBox = check("WrapAtEndOfSetList", host.WrapAtEndOfSetList),
                WrapAtEndOfSongStatesCheckBox = check("WrapAtEndOfSongStates", host.WrapAtEndOfSongStates),
                WrapAtEndOfRackStatesCheckBox = check("WrapAtEndOfRackStates", host.WrapAtEndOfRackStates),
            }
        };
        // Set here rather than in the initializer because the boxes are only reachable through
        // their fields once the array above exists; SetCommand searches the bindings each box
        // loaded in its constructor.
        _enterKey.SetCommand(quick.EnterKeyCommand);
        _spaceKey.SetCommand(quick.SpaceKeyCommand);
        _tabKey.SetCommand(quick.TabKeyCommand);
        return layout;
    }

    /// <summary>
    /// Copies each control's value back to its owner with no validation: a shortcut box with no
    /// selection saves RepeatLastCommand, and a curve box left on its placeholder saves the default
    /// curve name.
    /// </summary>
    public override void ApplyChanges()
    {
        // Apply key customizations
        AppHost.Shell.QuickController.EnterKeyCommand = _enterKey.GetCommand();
        AppHost.Shell.QuickController.SpaceKeyCommand = _spaceKey.GetCommand();
        AppHost.Shell.QuickController.TabKeyCommand = _tabKey.GetCommand();
        AppHost.Shell.QuickController.ShowMenu = _showMenu.Checked;
        AppHost.Shell.KeyboardCaptureMode = ((ListControl<KeyboardCaptureMode>)_keyboardCaptureMode).SelectedItem;

        // Control smoothing
        HostController.GetInstance().PrimaryGainControlCurveName = _primaryGainControlCurve.GetCurveName();
        HostController.GetInstance().MidiGainControlCurveName = _midiGainControlCurve.GetCurveName();
        HostController.GetInstance().LevelMeterControlCurveName = _levelMeterControlCurve.GetCurveName();

        // Mouse wheel support
        HostController.GetInstance().MouseWheelMode = ((ListControl<MouseWheelMode>)m_WheelSupport).SelectedItem;
        // Both slider classes take their static wheel mode from the value just stored on the host,
        // so these lines must follow that assignment.
        ValueSlider.WheelMode = HostController.GetInstance().MouseWheelMode;
        ValueSlider2.WheelMode = HostController.GetInstance().MouseWheelMode;

        // Set list controls
        HostController.GetInstance().WrapAtEndOfSetList = WrapAtEndOfSetListCheckBox.Checked;
        HostController.GetInstance().WrapAtEndOfSongStates = WrapAtEndOfSongStatesCheckBox.Checked;
        HostController.GetInstance().WrapAtEndOfRackStates = WrapAtEndOfRackStatesCheckBox.Checked;
    }

    class ShortcutComboBox : ComboBox<QuickController.KeyBinding>
    {
        public ShortcutComboBox()
        {
            Width = 200;
            FormatItem = x => x.label;
            LoadItems = QuickController.GetCommandBindings();
        }

        /// <summary>
        /// With nothing selected the result falls back to RepeatLastCommand, so a box whose stored
        /// command matched no binding still yields a command.
        /// </summary>
        public QuickController.Command GetCommand()
        {
            return SelectedItem == null ? QuickController.Command.RepeatLastCommand : SelectedItem.command;
        }

        public void SetCommand(QuickController.Command command)
        {
            // Picks the first binding with a matching command; when none matches, FirstOrDefault
            // yields null and the box is left with no selection.
            SelectedItem = Items.FirstOrDefault(x => x.command == command);
        }
    }

    /// <summary>
    /// Maps each KeyboardCaptureMode to its localized display name; any value outside the four
    /// handled cases gets an empty string.
    /// </summary>
    private static string KeyboardCaptureModeName(KeyboardCaptureMode mode)
    {
        switch (mode)
        {
            case KeyboardCaptureMode.Application:
                return Localizer.Localize(StringTable2.Get(-1952151176));
            case KeyboardCaptureMode.MainWindow:
                return Localizer.Localize(StringTable2.Get(-1952151267));
            case KeyboardCaptureMode.System:
                return Localizer.Localize(StringTable2.Get(-1952151234));
            case KeyboardCaptureMode.SystemCapturable:
                return Localizer.Localize(StringTable2.Get(-1952151101));
            default:
                return string.Empty;
        }
    }

    // Control curve combo box
    class CurveComboBox : ComboBox<string>
    {
        /// <summary>
        /// Curve name shown in the placeholder's text and returned by GetCurveName whenever no real
        /// curve is selected.
        /// </summary>
        string DefaultCurveName;

        public CurveComboBox(string defaultCurveName)
        {
            DefaultCurveName = defaultCurveName;

            Width = 200;
            FormatItem = x =>
            {
                if (x == null)
                    return string.Format(StringTable2.Get(-1952101293), DefaultCurveName);
                else
                    return x;
            };
                

            // Load curves - include a null at start so selected index of 0
            // returns null
            var userCurves = HostController.GetInstance().GetGainCurves();
            // With host curves "Linear" and "Soft" and a default of "Soft", index is 1, the list
            // holds just the two names and "Soft" is selected; with a default of "Custom", index
            // is -1, so the list becomes null, "Linear", "Soft" and index 0 selects the
            // placeholder.
            int index = EnumerableExtensions.FindFirstIndex(userCurves, x => x.Name == DefaultCurveName);
            if (index < 0)
            {
                LoadItems = System.Linq.Enumerable.Repeat<string>(null, 1).Concat(HostController.GetInstance().GetGainCurves().Select(r => r.Name));
                SelectedIndex = 0; 
            }
            else
            {
                LoadItems = HostController.GetInstance().GetGainCurves().Select(r => r.Name);
                SelectedIndex = index;
            }
        }

        /// <summary>
        /// A selected placeholder (null) is turned back into the default name, so the host never
        /// receives null from a box whose default is set.
        /// </summary>
        public string GetCurveName()
        {
            if (SelectedItem == null)
                return DefaultCurveName;  // Default

            return SelectedItem;
        }
    }
}
