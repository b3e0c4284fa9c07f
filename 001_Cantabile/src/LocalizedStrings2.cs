/*
 * Builds one static table that maps nine keys to label text. The keys and the source texts both
 * come from StringTable2.cca. Each text passes through Localizer.Localize once, when the class is
 * first initialized, and the table then holds the resulting strings.
 */
using System.Collections.Generic;

public static class LocalizedStrings2
{
    /// <summary>
    /// The collection initializer adds each entry in turn, so two equal keys would make type
    /// initialization throw.
    /// </summary>
    public static Dictionary<string, string> Labels = new Dictionary<string, string>()
    {
        { StringTable2.cca(-1952117736), Localizer.Localize(StringTable2.cca(-1952117749)) },
        { StringTable2.cca(-1952117697), Localizer.Localize(StringTable2.cca(-1952117719)) },
        { StringTable2.cca(-1952117545), Localizer.Localize(StringTable2.cca(-1952117566)) },
        { StringTable2.cca(-1952117531), Localizer.Localize(StringTable2.cca(-1952117619)) },
        { StringTable2.cca(-1952117576), Localizer.Localize(StringTable2.cca(-1952117594)) },
        { StringTable2.cca(-1952117424), Localizer.Localize(StringTable2.cca(-1952117377)) },
        { StringTable2.cca(-1952117407), Localizer.Localize(StringTable2.cca(-1952117485)) },
        { StringTable2.cca(-1952117498), Localizer.Localize(StringTable2.cca(-1952117453)) },
        { StringTable2.cca(-1952117471), Localizer.Localize(StringTable2.cca(-1952117295)) }
    };
}
