using System.Collections.Generic;

namespace GuiKit
{
	/// <summary>
	/// Translates the toolkit's own user-interface text. Without a table loaded, text is shown as
	/// given.
	/// </summary>
	public static class Translation
	{
		/// <summary>
		/// Replacement texts by original text.
		/// </summary>
		public static IDictionary<string, string> Table;

		public static class Keys
		{
			public const string DlgOkButton = "OK";
			public const string DlgCancelButton = "Cancel";
		}

		public static string T(string text)
		{
			string translated;
			if (text != null && Table != null && Table.TryGetValue(text, out translated) && translated != null)
				return translated;
			return text;
		}
	}
}
