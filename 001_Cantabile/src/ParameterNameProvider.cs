/*
 * Gives labels for ten fixed plugin parameters, with ids -1 to -10, and applies slider values in
 * the range 0 to 1 to the plugin.
 */
using System.Collections.Generic;
using Cantabile;

internal sealed class ParameterNameProvider : SliderBase {
	private PluginHost plugin;

	public ParameterNameProvider(PluginHost plugin) {
		this.plugin = plugin;
	}

	public override string GetItemText(int id) {
		switch (id) {
		case -1:
			return Localizer.Localize(StringTable2.cca(-1952159023));
		case -2:
			return Localizer.Localize(StringTable2.cca(-1952159840));
		case -3:
			return Localizer.Localize(StringTable2.cca(-1952119031));
		case -4:
			return Localizer.Localize(StringTable2.cca(-1952160801));
		case -5:
			return Localizer.Localize(StringTable2.cca(-1952131928));
		case -6:
			return Localizer.Localize(StringTable2.cca(-1952159033));
		case -7:
			return Localizer.Localize(StringTable2.cca(-1952158989));
		case -8:
			return Localizer.Localize(StringTable2.cca(-1952163742));
		case -9:
			return Localizer.Localize(StringTable2.cca(-1952131549));
		case -10:
			return Localizer.Localize(StringTable2.cca(-1952131448));
		// Any id outside -1 to -10 gets one shared fallback text.
		default:
			return StringTable2.cca(-1952098887);
		}
	}

	public override IEnumerable<KeyValuePair<int, string>> GetItems() {
		// Stops once id reaches -11, so exactly ids -1 through -10 are produced.
		for (int id = -1; id > -11; id--) {
			yield return new KeyValuePair<int, string>(id, GetItemText(id));
		}
	}

	public override void SetValue(int id, float value) {
		switch (id) {
		case -1:
			// Switch-like ids treat 0.5 and above as on. Here, 0.7 means Running and 0.3 means
			// Suspended.
			plugin.SetRunMode((value >= 0.5) ? RunMode.Running : RunMode.Suspended);
			break;
		case -2:
			plugin.SetAudioBypass(value >= 0.5f);
			break;
		case -3:
			plugin.SetSolo(value >= 0.5f);
			break;
		case -4:
			plugin.GetHost().SetExclusiveEnabled(plugin, value >= 0.5f);
			break;
		case -5:
			plugin.SetSoloControl(value >= 0.5f);
			break;
		case -6:
			// Id -6 passes the slider position through the MIDI gain curve, while id -7 sets the
			// raw value directly.
			plugin.SetGain((float)HostController.GetInstance().GetMidiGainCurve().CurveFromPosition(value));
			break;
		case -7:
			plugin.SetGain(value);
			break;
		case -8:
			plugin.SetWetDryBalance(value);
			break;
		case -9:
			// Maps 0 to 1 onto -1 to 1. For example, 0.25 becomes -0.5 and 0.5 becomes 0.
			plugin.SetPanPosition(value * 2f - 1f);
			break;
		case -10:
			plugin.SetFadePosition(value * 2f - 1f);
			break;
		}
	}
}
