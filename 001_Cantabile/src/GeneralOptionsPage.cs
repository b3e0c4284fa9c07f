/*
 * Options page that fills its controls from the current shell, MIDI output and metronome settings
 * and writes them back in ApplyChanges. CreateLayout has to run first because it creates every
 * control the fields refer to. The nested combo boxes supply scale percentages and three-state
 * values, and FormatterCache turns item values into display labels. Changes to the DPI mode, a
 * window scale or the theme ask the shell for a restart. Changes to the MIDI display settings pass
 * a combined flag instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Cantabile;
using Cantabile.Core;
using GuiKit;
using GuiKit.Forms;

internal sealed class GeneralOptionsPage : OptionsPage {
	/// <summary>
	/// Offers scale percentages from 80 to 200 and converts between the selected percentage and a
	/// scale factor.
	/// </summary>
	private sealed class ScaleComboBox : ComboBox<int> {
		public ScaleComboBox(double scale) {
			// Range(8, 13) yields 8 through 20, and multiplying by ten gives 80, 90, …, 200.
			base.Items.AddRange(Enumerable.Select(Enumerable.Range(8, 13), Times10));
			base.Width = 150.0;
		}

		private static int Times10(int value) {
			return value * 10;
		}

		public override string OnFormatItem(int item) {
			return string.Format(StringTable2.cca(-1952152051), item);
		}

		public double GetScale() {
			// The percentage is divided by 100, so 125 becomes 1.25.
			return (float)base.SelectedItem / 100f;
		}

		public void SetScale(double scale) {
			// Adding 0.5 before the int cast rounds to the nearest percent. For example, 1.25
			// becomes 125.5 and is truncated to 125.
			base.SelectedItem = (int)(scale * 100.0 + 0.5);
		}
	}

	/// <summary>
	/// Lists true and false, plus null as a third entry when includeDefault is true.
	/// </summary>
	private sealed class TriStateComboBox : ComboBox<bool?> {
		public TriStateComboBox(bool includeDefault = true) {
			FormatItem = ToLabel;
			if (includeDefault) {
				base.LoadItems = (IEnumerable<bool?>)new bool?[3] {
					true,
					false,
					null
				};
			} else {
				base.LoadItems = (IEnumerable<bool?>)new bool?[2] {
					true,
					false
				};
			}
		}

		private static string ToLabel(bool? value) {
			// Null is checked first because reading Value on an empty nullable would throw.
			if (!value.HasValue) {
				return Localizer.Localize(StringTable2.cca(-1952152058));
			}
			if (!value.Value) {
				return Localizer.Localize(StringTable2.cca(-1952152011));
			}
			return Localizer.Localize(StringTable2.cca(-1952152020));
		}
	}

	/// <summary>
	/// Label functions used as FormatItem callbacks by the combo boxes in CreateLayout.
	/// </summary>
	private static class FormatterCache {
		internal static string FormatText(string text) {
			return text;
		}

		internal static string FormatBaseProgram(int baseNumber) {
			// Every nonzero base shares one label, and only 0 and 1 are loaded as items.
			if (baseNumber != 0) {
				return Localizer.Localize(StringTable2.cca(-1952153276));
			}
			return Localizer.Localize(StringTable2.cca(-1952153228));
		}

		internal static string FormatProgramNumber(ProgramNumberFormat format) {
			switch (format) {
			case ProgramNumberFormat.CombinedBanks:
				return Localizer.Localize(StringTable2.cca(-1952153241));
			case ProgramNumberFormat.SeparateBanks:
				return Localizer.Localize(StringTable2.cca(-1952153341));
			case ProgramNumberFormat.ZeroPadded:
				return Localizer.Localize(StringTable2.cca(-1952153121));
			default:
				// Every enum value other than the three named cases gets the default label.
				return Localizer.Localize(StringTable2.cca(-1952153093));
			}
		}

		internal static string FormatRpn(RpnFormat format) {
			switch (format) {
			case RpnFormat.Separate:
				return Localizer.Localize(StringTable2.cca(-1952153163));
			case RpnFormat.ZeroPadded:
				return Localizer.Localize(StringTable2.cca(-1952151977));
			}
			// Values other than Separate and ZeroPadded fall through to the default label.
			return Localizer.Localize(StringTable2.cca(-1952153189));
		}

		internal static string FormatOctaveOffset(int offset) {
			// The offsets -1 to 2 loaded in CreateLayout are formatted as 2 to 5.
			return string.Format(StringTable2.cca(-1952151945), offset + 3);
		}

		internal static string FormatMetronomeSounds(MetronomeSoundsKind kind) {
			switch (kind) {
			case MetronomeSoundsKind.Classic:
				return Localizer.Localize(StringTable2.cca(-1952151960));
			case MetronomeSoundsKind.Modern:
				return Localizer.Localize(StringTable2.cca(-1952152034));
			default:
				return Localizer.Localize(StringTable2.cca(-1952077598));
			}
		}
	}

	/// <summary>
	/// These control fields stay null until CreateLayout assigns them.
	/// </summary>
	private ComboBox<string> themeComboBox;

	private ScaleComboBox mainWindowScaleComboBox;

	private ScaleComboBox formsScaleComboBox;

	private CheckBox enableDpiScalingCheckBox;

	private CheckBox perScreenDpiCheckBox;

	private CheckBox openGLRenderingCheckBox;

	private TriStateComboBox autoSaveSongsComboBox;

	private TriStateComboBox autoSaveSongsFromMidiComboBox;

	private TriStateComboBox autoSaveSongsFromSetListComboBox;

	private TriStateComboBox autoSaveSetListsComboBox;

	private CheckBox savePreviousVersionsCheckBox;

	private ComboBox<MetronomeSoundsKind> metronomeSoundsComboBox;

	private TextField beatSoundTextField;

	private TextField measureSoundTextField;

	private Button browseBeatSoundButton;

	private Button browseMeasureSoundButton;

	private ComboBox<int> baseProgramNumberComboBox;

	private ComboBox<ProgramNumberFormat> programNumberFormatComboBox;

	private ComboBox<RpnFormat> rpnFormatComboBox;

	private ComboBox<int> octaveOffsetComboBox;

	public GeneralOptionsPage() : base(Localizer.Localize(StringTable2.cca(-1952085465))) {
	}

	/// <summary>
	/// The sound path fields and their browse buttons can be edited only while Custom is selected.
	/// This runs on every selection change and once at the end of CreateLayout.
	/// </summary>
	private void UpdateCustomSoundControls() {
		bool flag = ((ListControl<MetronomeSoundsKind>)metronomeSoundsComboBox).SelectedItem == MetronomeSoundsKind.Custom;
		((Control)measureSoundTextField).Enabled = flag;
		((Control)beatSoundTextField).Enabled = flag;
		((Control)browseBeatSoundButton).Enabled = flag;
		((Control)browseMeasureSoundButton).Enabled = flag;
	}

	private void BrowseSoundFile(TextField textField) {
		FileDialog fileDialog = new FileDialog();
		// Six entries, in three pairs: a localized entry followed by an unlocalized one.
		fileDialog.LoadFileTypes = new string[6] {
			Localizer.Localize(StringTable2.cca(-1952152285)),
			StringTable2.cca(-1952152110),
			Localizer.Localize(StringTable2.cca(-1952152122)),
			StringTable2.cca(-1952152078),
			Localizer.Localize(StringTable2.cca(-1952098129)),
			StringTable2.cca(-1952097953)
		};
		// The dialog opens on the path already in the field.
		fileDialog.FileName = ((TextBase)textField).Text;
		// If the dialog is cancelled, the field keeps its old text and does not take focus.
		if (fileDialog.PromptOpen()) {
			((TextBase)textField).Text = fileDialog.FileName;
			((View)textField).TakeFocus();
		}
	}

	private IEnumerable<string> GetThemeNames() {
		// Returns the resource keys unsorted; CreateLayout sorts them case-insensitively.
		return HostController.GetInstance().GetAllResources(StringTable2.cca(-1952125369)).Keys;
	}

	/// <summary>
	/// Builds the page filled with the current settings. The labels are not in the string table, so
	/// they are named after the settings they stand for.
	/// </summary>
	public override View CreateLayout() {
		AppHost shell = AppHost.Shell;
		AppHost.MidiOutputSettings midi = shell.MidiOutput;
		MetronomeSettings metronome = HostController.GetInstance().GetAudioEngine();
		// The row and check helpers build each label's localization key from a fixed prefix and
		// the setting name.
		Func<string, View, View> row = (name, control) => LabelledRow(Localizer.Localize("#GeneralOptions_" + name), control);
		Func<string, bool, CheckBox> check = (name, value) => new CheckBox(Localizer.Localize("#GeneralOptions_" + name)) { Checked = value };
		// Sub-views are stacked top to bottom in the order listed, and each browse button sits
		// right-aligned under its text field.
		var layout = new LinearLayout(Orientation.Vertical) {
			Padding = new EdgeInsets(20, -5, 10, 10),
			InitSubViews = new View[] {
				row("Theme", themeComboBox = new ComboBox<string> { FormatItem = FormatterCache.FormatText, LoadItems = GetThemeNames().OrderBy(x => x, StringComparer.OrdinalIgnoreCase), Width = 150 }),
				row("MainWindowScale", mainWindowScaleComboBox = new ScaleComboBox(shell.MainWindowScale)),
				row("FormsScale", formsScaleComboBox = new ScaleComboBox(shell.FormsScale)),
				enableDpiScalingCheckBox = check("EnableDpiScaling", shell.DpiMode != DpiMode.Disabled),
				perScreenDpiCheckBox = check("PerScreenDpi", shell.DpiMode == DpiMode.PerScreen),
				openGLRenderingCheckBox = check("EnableOpenGLRendering", shell.EnableOpenGLRendering),
				row("AutoSaveSongs", autoSaveSongsComboBox = new TriStateComboBox { SelectedItem = shell.AutoSaveSongs }),
				row("AutoSaveSongsFromMidi", autoSaveSongsFromMidiComboBox = new TriStateComboBox { SelectedItem = shell.AutoSaveSongsFromMidi }),
				row("AutoSaveSongsFromSetList", autoSaveSongsFromSetListComboBox = new TriStateComboBox { SelectedItem = shell.AutoSaveSongsFromSetList }),
				row("AutoSaveSetLists", autoSaveSetListsComboBox = new TriStateComboBox { SelectedItem = shell.AutoSaveSetLists }),
				savePreviousVersionsCheckBox = check("SavePreviousVersions", HostController.GetInstance().SavePreviousVersions),
				row("MetronomeSounds", metronomeSoundsComboBox = new ComboBox<MetronomeSoundsKind> { FormatItem = FormatterCache.FormatMetronomeSounds, LoadItems = (MetronomeSoundsKind[])Enum.GetValues(typeof(MetronomeSoundsKind)), SelectedItem = metronome.MetronomeSoundsKind, SelectionChanged = OnMetronomeSoundsKindChanged, Width = 150 }),
				row("BeatSound", beatSoundTextField = new TextField { Text = metronome.MetronomeBeatSound, Width = -1 }),
				browseBeatSoundButton = new Button(Localizer.Localize("#GeneralOptions_Browse")) { Click = BrowseBeatSound, GravityOverride = Gravity.Right },
				row("MeasureSound", measureSoundTextField = new TextField { Text = metronome.MetronomeMeasureSound, Width = -1 }),
				browseMeasureSoundButton = new Button(Localizer.Localize("#GeneralOptions_Browse")) { Click = BrowseMeasureSound, GravityOverride = Gravity.Right },
				row("BaseProgramNumber", baseProgramNumberComboBox = new ComboBox<int> { FormatItem = FormatterCache.FormatBaseProgram, LoadItems = new[] { 0, 1 }, SelectedItem = midi.BaseProgramNumber, Width = 150 }),
				row("ProgramNumberFormat", programNumberFormatComboBox = new ComboBox<ProgramNumberFormat> { FormatItem = FormatterCache.FormatProgramNumber, LoadItems = (ProgramNumberFormat[])Enum.GetValues(typeof(ProgramNumberFormat)), SelectedItem = midi.ProgramNumberFormat, Width = 150 }),
				row("RpnFormat", rpnFormatComboBox = new ComboBox<RpnFormat> { FormatItem = FormatterCache.FormatRpn, LoadItems = (RpnFormat[])Enum.GetValues(typeof(RpnFormat)), SelectedItem = midi.RpnFormat, Width = 150 }),
				row("OctaveOffset", octaveOffsetComboBox = new ComboBox<int> { FormatItem = FormatterCache.FormatOctaveOffset, LoadItems = Enumerable.Range(-1, 4), SelectedItem = midi.OctaveOffset, Width = 150 }),
			}
		};
		// The ScaleComboBox constructor does not use its argument, so both scales are selected
		// here after construction.
		themeComboBox.SelectedItem = shell.Theme;
		mainWindowScaleComboBox.SetScale(shell.MainWindowScale);
		formsScaleComboBox.SetScale(shell.FormsScale);
		// The click handler is attached once the box exists, and the direct call then sets the
		// per-screen box's starting enabled state.
		enableDpiScalingCheckBox.Click = UpdatePerScreenDpiEnabled;
		UpdatePerScreenDpiEnabled();
		UpdateCustomSoundControls();
		return layout;
	}

	public override void ApplyChanges() {
		// The old mode is captured first so that NotifyRestartRequired(true) runs only when the mode actually
		// changes.
		DpiMode dpiMode = AppHost.Shell.DpiMode;
		// Unchecked means Disabled; checked with per-screen ticked means PerScreen; checked alone
		// means Process.
		if (!enableDpiScalingCheckBox.Checked) {
			AppHost.Shell.DpiMode = DpiMode.Disabled;
		} else if (perScreenDpiCheckBox.Checked) {
			AppHost.Shell.DpiMode = DpiMode.PerScreen;
		} else {
			AppHost.Shell.DpiMode = DpiMode.Process;
		}
		if (dpiMode != AppHost.Shell.DpiMode) {
			AppHost.Shell.NotifyRestartRequired(true);
		}
		AppHost.Shell.EnableOpenGLRendering = openGLRenderingCheckBox.Checked;
		// A restart is requested only if a scale differs or a non-null theme differs. A null theme
		// selection never replaces the current theme.
		if (AppHost.Shell.MainWindowScale != mainWindowScaleComboBox.GetScale() || AppHost.Shell.FormsScale != formsScaleComboBox.GetScale() || (AppHost.Shell.Theme != ((ListControl<string>)themeComboBox).SelectedItem && ((ListControl<string>)themeComboBox).SelectedItem != null)) {
			// Once any one of the three differs, both scales are written together.
			AppHost.Shell.MainWindowScale = mainWindowScaleComboBox.GetScale();
			AppHost.Shell.FormsScale = formsScaleComboBox.GetScale();
			if (((ListControl<string>)themeComboBox).SelectedItem != null) {
				AppHost.Shell.Theme = ((ListControl<string>)themeComboBox).SelectedItem;
			}
			AppHost.Shell.NotifyRestartRequired(true);
		}
		AppHost.MidiOutputSettings settings = AppHost.Shell.MidiOutput;
		// The MIDI output settings must be written before the call below, which reads them when
		// applying them to the formatters.
		settings.BaseProgramNumber = ((ListControl<int>)baseProgramNumberComboBox).SelectedItem;
		settings.ProgramNumberFormat = ((ListControl<ProgramNumberFormat>)programNumberFormatComboBox).SelectedItem;
		settings.RpnFormat = ((ListControl<RpnFormat>)rpnFormatComboBox).SelectedItem;
		settings.OctaveOffset = ((ListControl<int>)octaveOffsetComboBox).SelectedItem;
		AppHost shell = AppHost.Shell;
		// Because | does not short-circuit, HaveDisplaySettingsChanged() and ApplyToFormatters() both always run before NotifyRestartRequired receives
		// the combined flag.
		shell.NotifyRestartRequired(shell.HaveDisplaySettingsChanged() | settings.ApplyToFormatters());
		// Metronome values are written without any restart check.
		MetronomeSettings metronome = HostController.GetInstance().GetAudioEngine();
		metronome.MetronomeSoundsKind = ((ListControl<MetronomeSoundsKind>)metronomeSoundsComboBox).SelectedItem;
		metronome.MetronomeBeatSound = ((TextBase)beatSoundTextField).Text;
		metronome.MetronomeMeasureSound = ((TextBase)measureSoundTextField).Text;
		// A null selection, the default entry, is stored as null.
		AppHost.Shell.AutoSaveSongs = ((ListControl<bool?>)autoSaveSongsComboBox).SelectedItem;
		AppHost.Shell.AutoSaveSongsFromMidi = ((ListControl<bool?>)autoSaveSongsFromMidiComboBox).SelectedItem;
		AppHost.Shell.AutoSaveSongsFromSetList = ((ListControl<bool?>)autoSaveSongsFromSetListComboBox).SelectedItem;
		AppHost.Shell.AutoSaveSetLists = ((ListControl<bool?>)autoSaveSetListsComboBox).SelectedItem;
		HostController.GetInstance().SavePreviousVersions = savePreviousVersionsCheckBox.Checked;
	}

	/// <summary>
	/// A disabled per-screen box keeps its Checked value, but ApplyChanges ignores that value
	/// whenever scaling is off.
	/// </summary>
	private void UpdatePerScreenDpiEnabled() {
		((Control)perScreenDpiCheckBox).Enabled = enableDpiScalingCheckBox.Checked;
	}

	private void OnMetronomeSoundsKindChanged() {
		UpdateCustomSoundControls();
	}

	private void BrowseMeasureSound() {
		BrowseSoundFile(measureSoundTextField);
	}

	private void BrowseBeatSound() {
		BrowseSoundFile(beatSoundTextField);
	}
}
