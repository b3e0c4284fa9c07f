/*
 * Bit flags for held modifier keys; Ctrl names the Control bit.
 */
using System;

namespace GuiKit
{
	[Flags]
	public enum KeyModifier
	{
		None = 0,
		Shift = 1,
		Control = 2,
		Ctrl = Control,
		Alt = 4,
	}
}
