/// <summary>
/// Drops one leading character when text starts with a marker, then parses an int; gives -1
/// otherwise.
/// </summary>
internal static class IndexParser
{
	public static int ParseIndex(string text)
	{
		if (text.StartsWith(StringTable2.Get(-1952115033)))
			text = text.Substring(1);

		int index;
		if (int.TryParse(text, out index))
			return index;
		return -1;
	}
}
