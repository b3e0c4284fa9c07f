/// <summary>
/// Holds a string, returning it raw or wrapped in a format when printed.
/// </summary>
internal sealed class StringWrapper
{
	string text;

	public StringWrapper(string a)
	{
		text = a;
	}

	public override string ToString()
	{
		return string.Format(StringTable2.cca(-1951934004), text);
	}

	public string GetText()
	{
		return text;
	}
}
