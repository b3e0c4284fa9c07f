using System.Globalization;

/// <summary>
/// Accessor for the program's hidden strings. The string table is not part of this source tree,
/// so each accessor answers with text made from the number alone: the same number always gives
/// the same text.
/// </summary>
internal static class StringTable2
{
    static string Text(int number)
    {
        return "#" + number.ToString(CultureInfo.InvariantCulture);
    }

    public static string cca(int number) => Text(number);

    public static string Get(int number) => Text(number);

    public static string GetString(int number) => Text(number);

    public static string Lookup(int number) => Text(number);

    public static string Decode(int number) => Text(number);
}
