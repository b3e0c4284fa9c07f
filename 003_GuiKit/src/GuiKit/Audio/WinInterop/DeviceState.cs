using System;

namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// DEVICE_STATE_XXX flags.
	/// </summary>
	[Flags]
	public enum DeviceState {
		Active = 0x1,
		Disabled = 0x2,
		NotPresent = 0x4,
		Unplugged = 0x8,
		All = 0xF,
	}
}
