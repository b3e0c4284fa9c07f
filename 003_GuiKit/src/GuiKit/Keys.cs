/*
 * Virtual-key codes under both their Win32 names and short aliases, so the aliases compare equal
 * to the VK_ constants.
 */
namespace GuiKit
{
	/// <summary>
	/// Win32 virtual-key codes, as found in <see cref="Key.KeyCode"/>.
	/// </summary>
	public static class Keys
	{
		public const int VK_BACK = 0x08;
		public const int VK_TAB = 0x09;
		/// <summary>
		/// Windows reports the main Enter key and the keypad Enter alike with this code.
		/// </summary>
		public const int VK_RETURN = 0x0D;
		public const int VK_SHIFT = 0x10;
		public const int VK_CONTROL = 0x11;
		/// <summary>
		/// VK_MENU is the Alt key.
		/// </summary>
		public const int VK_MENU = 0x12;
		public const int VK_ESCAPE = 0x1B;
		public const int VK_SPACE = 0x20;

		public const int Tab = VK_TAB;
		public const int Enter = VK_RETURN;
		public const int Shift = VK_SHIFT;
		public const int Control = VK_CONTROL;
		public const int Escape = VK_ESCAPE;
		public const int Esc = VK_ESCAPE;
		public const int Space = VK_SPACE;
		public const int PageUp = 0x21;
		public const int PageDown = 0x22;
		public const int End = 0x23;
		public const int Home = 0x24;
		public const int Left = 0x25;
		public const int Up = 0x26;
		public const int Right = 0x27;
		public const int Down = 0x28;
		public const int UpArrow = Up;
		public const int DownArrow = Down;
		public const int Delete = 0x2E;
		/// <summary>
		/// Letter keys use the uppercase ASCII code as their virtual-key code: 'C' is 0x43.
		/// </summary>
		public const int C = 'C';
		public const int V = 'V';
		public const int X = 'X';
		public const int Y = 'Y';
		public const int Z = 'Z';
	}
}
