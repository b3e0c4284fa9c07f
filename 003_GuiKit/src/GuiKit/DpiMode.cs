namespace GuiKit
{
	/// <summary>
	/// How windows follow the display DPI. The second and third names of each value are the ones
	/// the application's options and editors use.
	/// </summary>
	public enum DpiMode
	{
		/// <summary>DPI unaware: the system bitmap-stretches windows.</summary>
		Standard = 0,
		/// <summary>System aware: one scale for the whole process.</summary>
		System = 1,
		/// <summary>Per-monitor (v2) aware: each window follows its own monitor's DPI.</summary>
		Window = 2,

		Unaware = Standard,
		Scaled = System,
		Composited = Window,

		Disabled = Standard,
		Process = System,
		PerScreen = Window,
	}
}
