namespace GuiKit
{
	/// <summary>
	/// Win32 virtual-key codes used by buttons.
	/// </summary>
	public static class VirtualCode
	{
		public const int Enter = 0x0D;
		public const int Space = 0x20;
	}
}
