/*
 * Provides a static lookup from key strings to localized display text. Both keys and texts come
 * from StringTable2.cca calls with numeric arguments, and each text goes through
 * Localizer.Localize once, when the type is initialized.
 */
using System.Collections.Generic;
using GuiKit;
using GuiKit.Forms;

public static class KeyNameMap
{
    /// <summary>
    /// The dictionary is public and mutable, so callers can add or replace entries at runtime; if
    /// two cca calls return the same key, the collection initializer's Add throws ArgumentException
    /// during type initialization.
    /// </summary>
    public static Dictionary<string, string> TextByKey = new Dictionary<string, string>()
    {
        { StringTable2.cca(-1952106672), Localizer.Localize(StringTable2.cca(-1951940603)) },
        { StringTable2.cca(-1952108148), Localizer.Localize(StringTable2.cca(-1951940549)) },
        { StringTable2.cca(-1952106952), Localizer.Localize(StringTable2.cca(-1951940573)) },
        { StringTable2.cca(-1952106759), Localizer.Localize(StringTable2.cca(-1951940412)) },
        { StringTable2.cca(-1952106914), Localizer.Localize(StringTable2.cca(-1952063159)) },
        { StringTable2.cca(-1952137180), Localizer.Localize(StringTable2.cca(-1952085005)) },
        { StringTable2.cca(-1952114482), Localizer.Localize(StringTable2.cca(-1951940370)) },
        { StringTable2.cca(-1952082770), Localizer.Localize(StringTable2.cca(-1951940457)) },
        { StringTable2.cca(-1952106879), Localizer.Localize(StringTable2.cca(-1951940420)) },
        { StringTable2.cca(-1952082153), Localizer.Localize(StringTable2.cca(-1951940447)) },
        { StringTable2.cca(-1952082119), Localizer.Localize(StringTable2.cca(-1951940273)) },
        { StringTable2.cca(-1952106896), Localizer.Localize(StringTable2.cca(-1952063131)) },
    };
}
