namespace GuiKit
{
	/// <summary>
	/// One keyboard notification: a key going down or up (KeyCode is the Win32 virtual-key code)
	/// or a typed character (Characters).
	/// </summary>
	public class Key
	{
		public KeyEventKind EventKind { get; set; }

		public int KeyCode { get; set; }

		/// <summary>
		/// The character on the key for Down/Up ('A' for the A key), or the typed character.
		/// </summary>
		public char CharCode { get; set; }

		public string Characters { get; set; }

		public KeyModifiers Modifiers { get; set; }

		/// <summary>
		/// True when a Down comes from the key being held (auto-repeat).
		/// </summary>
		public bool IsRepeat { get; set; }

		public override string ToString()
		{
			return $"{EventKind} KeyCode={KeyCode} Char={(int)CharCode} Modifiers={Modifiers}";
		}
	}
}
