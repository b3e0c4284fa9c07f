using System;

namespace GuiKit
{
	/// <summary>
	/// Modifier keys held when a <see cref="Key"/> was produced; same bits as <see cref="KeyModifier"/>.
	/// </summary>
	[Flags]
	public enum KeyModifiers
	{
		None = 0,
		Shift = 1,
		Control = 2,
		Alt = 4,
	}
}
