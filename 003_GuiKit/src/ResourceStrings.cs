using System.Globalization;

/// <summary>
/// Accessor for the hidden resource strings of GuiKit and the support library. The string table
/// is not part of this source tree, so each accessor answers with text made from the number alone:
/// the same number always gives the same text.
/// </summary>
internal static class ResourceStrings
{
	static string Text(int number)
	{
		return "#" + number.ToString(CultureInfo.InvariantCulture);
	}

	public static string kz(int number) => Text(number);

	public static string Get(int number) => Text(number);

	public static string byg(int number) => Text(number);

	public static string GetString(int number) => Text(number);
}
