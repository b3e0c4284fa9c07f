/*
 * Builds one lookup table of 48 entries when the TextTable type is initialized. Each key is read
 * from StringTable2, and each value is another StringTable2 string passed through
 * Localizer.Localize. Only the values are localized, so keys stay the same whatever the language
 * while values carry the translated text. The translations are computed once and stored as plain
 * strings, and nothing here calls Localizer.Localize again, so a language change after
 * initialization is not reflected unless the dictionary is rebuilt or edited.
 */
using System.Collections.Generic;

/// <summary>
/// With no static constructor, the runtime may run the field initializer at any point before the
/// first access of Entries rather than exactly at that access, and whatever Localizer state exists
/// at that moment decides every value. An exception thrown by StringTable2.GetString or
/// Localizer.Localize during that run surfaces as a TypeInitializationException, and every later
/// access to TextTable in the same process fails the same way.
/// </summary>
public static class TextTable
{
    /// <summary>
    /// The collection initializer calls Add for each pair, so two keys that resolve to the same
    /// string throw ArgumentException and a null key throws ArgumentNullException, either of which
    /// aborts type initialization. The dictionary uses the default ordinal, case-sensitive string
    /// comparer, so lookups need the exact casing; the indexer throws KeyNotFoundException for a
    /// missing key, while TryGetValue returns false. The field is public and not readonly, so other
    /// code can replace the dictionary or add and remove entries, and changes made while other
    /// threads read it need outside synchronization.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> Entries = new System.Collections.Generic.Dictionary<string, string>
    {
        {
            StringTable2.GetString(-1952088283),
            Localizer.Localize(StringTable2.GetString(-1952088107))
        },
        {
            StringTable2.GetString(-1952088114),
            Localizer.Localize(StringTable2.GetString(-1952088066))
        },
        {
            StringTable2.GetString(-1952086637),
            Localizer.Localize(StringTable2.GetString(-1952083480))
        },
        {
            StringTable2.GetString(-1952086604),
            Localizer.Localize(StringTable2.GetString(-1952083486))
        },
        {
            StringTable2.GetString(-1952067000),
            Localizer.Localize(StringTable2.GetString(-1952083519))
        },
        {
            StringTable2.GetString(-1952085414),
            Localizer.Localize(StringTable2.GetString(-1952083467))
        },
        {
            StringTable2.GetString(-1952088077),
            Localizer.Localize(StringTable2.GetString(-1952088174))
        },
        {
            StringTable2.GetString(-1952086548),
            Localizer.Localize(StringTable2.GetString(-1952088142))
        },
        {
            StringTable2.GetString(-1952085387),
            Localizer.Localize(StringTable2.GetString(-1952088159))
        },
        {
            StringTable2.GetString(-1952085482),
            Localizer.Localize(StringTable2.GetString(-1952089001))
        },
        {
            StringTable2.GetString(-1952089017),
            Localizer.Localize(StringTable2.GetString(-1952088979))
        },
        {
            StringTable2.GetString(-1952089057),
            Localizer.Localize(StringTable2.GetString(-1952089083))
        },
        {
            StringTable2.GetString(-1952089043),
            Localizer.Localize(StringTable2.GetString(-1952088869))
        },
        {
            StringTable2.GetString(-1952088891),
            Localizer.Localize(StringTable2.GetString(-1952088848))
        },
        {
            StringTable2.GetString(-1952079907),
            Localizer.Localize(StringTable2.GetString(-1952088861))
        },
        {
            StringTable2.GetString(-1952088948),
            Localizer.Localize(StringTable2.GetString(-1952088909))
        },
        {
            StringTable2.GetString(-1952088747),
            Localizer.Localize(StringTable2.GetString(-1952088705))
        },
        {
            StringTable2.GetString(-1952088732),
            Localizer.Localize(StringTable2.GetString(-1952088824))
        },
        {
            StringTable2.GetString(-1952088781),
            Localizer.Localize(StringTable2.GetString(-1952088620))
        },
        {
            StringTable2.GetString(-1952088580),
            Localizer.Localize(StringTable2.GetString(-1952088594))
        },
        {
            StringTable2.GetString(-1952082788),
            Localizer.Localize(StringTable2.GetString(-1952088680))
        },
        {
            StringTable2.GetString(-1952082809),
            Localizer.Localize(StringTable2.GetString(-1952088703))
        },
        {
            StringTable2.GetString(-1952088658),
            Localizer.Localize(StringTable2.GetString(-1952120237))
        },
        {
            StringTable2.GetString(-1952120198),
            Localizer.Localize(StringTable2.GetString(-1952120289))
        },
        {
            StringTable2.GetString(-1952080075),
            Localizer.Localize(StringTable2.GetString(-1952120314))
        },
        {
            StringTable2.GetString(-1952120270),
            Localizer.Localize(StringTable2.GetString(-1952120117))
        },
        {
            StringTable2.GetString(-1952120095),
            Localizer.Localize(StringTable2.GetString(-1952120186))
        },
        {
            StringTable2.GetString(-1952120155),
            Localizer.Localize(StringTable2.GetString(-1952119981))
        },
        {
            StringTable2.GetString(-1952119940),
            Localizer.Localize(StringTable2.GetString(-1952120034))
        },
        {
            StringTable2.GetString(-1952120001),
            Localizer.Localize(StringTable2.GetString(-1952120023))
        },
        {
            StringTable2.GetString(-1952119845),
            Localizer.Localize(StringTable2.GetString(-1952119819))
        },
        {
            StringTable2.GetString(-1952119837),
            Localizer.Localize(StringTable2.GetString(-1952119876))
        },
        {
            StringTable2.GetString(-1952119899),
            Localizer.Localize(StringTable2.GetString(-1952120764))
        },
        {
            StringTable2.GetString(-1952120720),
            Localizer.Localize(StringTable2.GetString(-1952120814))
        },
        {
            StringTable2.GetString(-1952120776),
            Localizer.Localize(StringTable2.GetString(-1952120617))
        },
        {
            StringTable2.GetString(-1952120578),
            Localizer.Localize(StringTable2.GetString(-1952120684))
        },
        {
            StringTable2.GetString(-1952120642),
            Localizer.Localize(StringTable2.GetString(-1952120489))
        },
        {
            StringTable2.GetString(-1952120456),
            Localizer.Localize(StringTable2.GetString(-1952120550))
        },
        {
            StringTable2.GetString(-1952120575),
            Localizer.Localize(StringTable2.GetString(-1952120540))
        },
        {
            StringTable2.GetString(-1952120364),
            Localizer.Localize(StringTable2.GetString(-1952120377))
        },
        {
            StringTable2.GetString(-1952120336),
            Localizer.Localize(StringTable2.GetString(-1952120419))
        },
        {
            StringTable2.GetString(-1952120440),
            Localizer.Localize(StringTable2.GetString(-1952120393))
        },
        {
            StringTable2.GetString(-1952120410),
            Localizer.Localize(StringTable2.GetString(-1952119217))
        },
        {
            StringTable2.GetString(-1952119173),
            Localizer.Localize(StringTable2.GetString(-1952119198))
        },
        {
            StringTable2.GetString(-1952119288),
            Localizer.Localize(StringTable2.GetString(-1952119247))
        },
        {
            StringTable2.GetString(-1952119088),
            Localizer.Localize(StringTable2.GetString(-1952119104))
        },
        {
            StringTable2.GetString(-1952119058),
            Localizer.Localize(StringTable2.GetString(-1952119161))
        },
        {
            StringTable2.GetString(-1952118947),
            Localizer.Localize(StringTable2.GetString(-1952118914))
        }
    };
}
