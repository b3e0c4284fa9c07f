/*
 * Builds a shared lookup of twenty entries that maps keys to localized display text. Both the keys
 * and the source strings come from StringTable2, and each value is passed through Localizer. As a
 * static field initializer, the table is filled once, when the class is first used. Its values
 * therefore stay in whatever language was active at that moment.
 */
using System.Collections.Generic;

public static class LocalizedStrings3 {
    /// <summary>
    /// The collection initializer calls Add for each pair, so a duplicate key would throw during
    /// type initialization and make the class unusable.
    /// </summary>
    public static Dictionary<string, string> Translations = new Dictionary<string, string>() {
        { StringTable2.cca(-1952118345), Localizer.Localize(StringTable2.cca(-1952118368)) },
        { StringTable2.cca(-1952117167), Localizer.Localize(StringTable2.cca(-1952117183)) },
        { StringTable2.cca(-1952117135), Localizer.Localize(StringTable2.cca(-1952117151)) },
        { StringTable2.cca(-1952117231), Localizer.Localize(StringTable2.cca(-1952117245)) },
        { StringTable2.cca(-1952117204), Localizer.Localize(StringTable2.cca(-1952117030)) },
        { StringTable2.cca(-1952117049), Localizer.Localize(StringTable2.cca(-1952117007)) },
        { StringTable2.cca(-1952082208), Localizer.Localize(StringTable2.cca(-1952117021)) },
        { StringTable2.cca(-1952082290), Localizer.Localize(StringTable2.cca(-1952117108)) },
        { StringTable2.cca(-1952082249), Localizer.Localize(StringTable2.cca(-1952117064)) },
        { StringTable2.cca(-1952082084), Localizer.Localize(StringTable2.cca(-1952117084)) },
        { StringTable2.cca(-1952082105), Localizer.Localize(StringTable2.cca(-1952116915)) },
        { StringTable2.cca(-1952082070), Localizer.Localize(StringTable2.cca(-1952116879)) },
        { StringTable2.cca(-1952116890), Localizer.Localize(StringTable2.cca(-1952116973)) },
        { StringTable2.cca(-1952083548), Localizer.Localize(StringTable2.cca(-1952116933)) },
        { StringTable2.cca(-1952082367), Localizer.Localize(StringTable2.cca(-1952116780)) },
        { StringTable2.cca(-1952082332), Localizer.Localize(StringTable2.cca(-1952116744)) },
        { StringTable2.cca(-1952082431), Localizer.Localize(StringTable2.cca(-1952116841)) },
        { StringTable2.cca(-1952082396), Localizer.Localize(StringTable2.cca(-1952116805)) },
        { StringTable2.cca(-1952082234), Localizer.Localize(StringTable2.cca(-1952117676)) },
        { StringTable2.cca(-1952117641), Localizer.Localize(StringTable2.cca(-1952117657)) },
    };
}
