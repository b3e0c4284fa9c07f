/*
 * Static lookup table built once during type initialization. Each key comes from a
 * StringTable2.cca call, and each value is another StringTable2.cca result passed through
 * Localizer.Localize, so localization happens only once. Because the collection initializer uses
 * Add, a repeated key would throw while the type initializes.
 */
using System.Collections.Generic;

public static class StringTable3
{
	public static Dictionary<string, string> Entries = new Dictionary<string, string>()
	{
		{ StringTable2.cca(-1952066891), Localizer.Localize(StringTable2.cca(-1952089382)) },
		{ StringTable2.cca(-1952066735), Localizer.Localize(StringTable2.cca(-1952066693)) },
		{ StringTable2.cca(-1952066713), Localizer.Localize(StringTable2.cca(-1952114064)) },
		{ StringTable2.cca(-1952066783), Localizer.Localize(StringTable2.cca(-1952094015)) },
		{ StringTable2.cca(-1952066569), Localizer.Localize(StringTable2.cca(-1952114160)) },
		{ StringTable2.cca(-1952066625), Localizer.Localize(StringTable2.cca(-1952066650)) },
		{ StringTable2.cca(-1952080158), Localizer.Localize(StringTable2.cca(-1952087622)) },
		{ StringTable2.cca(-1952080247), Localizer.Localize(StringTable2.cca(-1952099037)) },
		{ StringTable2.cca(-1952080205), Localizer.Localize(StringTable2.cca(-1952114123)) },
		{ StringTable2.cca(-1952080044), Localizer.Localize(StringTable2.cca(-1952114144)) },
		{ StringTable2.cca(-1952081503), Localizer.Localize(StringTable2.cca(-1952113922)) },
	};
}
