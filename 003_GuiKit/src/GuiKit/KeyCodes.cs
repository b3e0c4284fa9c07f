namespace GuiKit
{
	/// <summary>
	/// Virtual-key codes under the names the list views use. Return, numPadEnter and keyPadEnter
	/// are kept apart from enter (VK_RETURN) so one switch can tell them apart; Windows itself
	/// reports every Enter key as VK_RETURN.
	/// </summary>
	public static class KeyCodes
	{
		public const int enter = 0x0D;
		public const int Enter = enter;
		public const int Return = 0x10D;
		public const int numPadEnter = 0x20D;
		public const int keyPadEnter = 0x30D;
		public const int shift = 0x10;
		public const int control = 0x11;
		public const int Ctrl = control;
		public const int escape = 0x1B;
		public const int space = 0x20;
		public const int pageUp = 0x21;
		public const int pageDown = 0x22;
		public const int end = 0x23;
		public const int home = 0x24;
		public const int leftArrow = 0x25;
		public const int upArrow = 0x26;
		public const int rightArrow = 0x27;
		public const int downArrow = 0x28;
	}
}
