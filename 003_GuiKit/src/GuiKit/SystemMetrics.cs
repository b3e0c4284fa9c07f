/*
 * Lists the DPI modes the running system supports.
 */
namespace GuiKit
{
	using System.Collections.Generic;
	using GuiKit.WinInterop;

	public static partial class SystemMetrics
	{
		private static IEnumerable<DpiMode> EnumerateDpiModes()
		{
			// Standard is always offered, while System and Window each depend on a runtime
			// capability check.
			yield return DpiMode.Standard;

			if (Win32.IsApiAvailable("user32.dll", "SetThreadDpiAwarenessContext"))
				yield return DpiMode.System;

			if (Win32.IsPerMonitorV2Supported)
				yield return DpiMode.Window;
		}
	}
}
