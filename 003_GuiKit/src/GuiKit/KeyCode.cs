namespace GuiKit
{
	/// <summary>
	/// Virtual-key codes of the modifier keys.
	/// </summary>
	public static class KeyCode
	{
		public const int SHIFT = 0x10;
		public const int Shift = SHIFT;
		public const int Control = 0x11;
		public const int Alt = 0x12;
	}
}
