namespace GuiKit
{
	/// <summary>
	/// Virtual-key codes of the modifier, tab and arrow keys.
	/// </summary>
	public static class KeyCode
	{
		public const int SHIFT = 0x10;
		public const int Shift = SHIFT;
		public const int Control = 0x11;
		public const int Alt = 0x12;
		public const int Tab = 0x09;
		public const int Left = 0x25;
		public const int Up = 0x26;
		public const int Right = 0x27;
		public const int Down = 0x28;
	}
}
