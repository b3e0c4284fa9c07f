namespace GuiKit.Forms
{
	/// <summary>
	/// Access keys marked with '&amp;' in control text ("&amp;Save" has the key S; "&amp;&amp;" is
	/// a literal ampersand).
	/// </summary>
	public static class Mnemonic
	{
		public static char FromText(string text)
		{
			if (string.IsNullOrEmpty(text))
				return '\0';
			for (int i = 0; i < text.Length - 1; i++)
			{
				if (text[i] != '&')
					continue;
				if (text[i + 1] == '&')
				{
					i++;
					continue;
				}
				return char.ToUpperInvariant(text[i + 1]);
			}
			return '\0';
		}
	}
}
