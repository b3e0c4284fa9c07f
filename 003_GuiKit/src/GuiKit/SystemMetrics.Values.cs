using System;
using System.Linq;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;
using Microsoft.Win32;

namespace GuiKit
{
	/// <summary>
	/// System settings read from Win32, in logical units (system pixels divided by SystemScale)
	/// unless the name says Native.
	/// </summary>
	public static partial class SystemMetrics
	{
		const int SM_CXDOUBLECLK = 36;
		const int SM_MENUDROPALIGNMENT = 40;
		const int SM_CXDRAG = 68;
		const int SM_DIGITIZER = 94;
		const int LOGPIXELSX = 88;
		const uint SPI_GETKEYBOARDSPEED = 0x000A;
		const uint SPI_GETKEYBOARDDELAY = 0x0016;
		const uint SPI_GETNONCLIENTMETRICS = 0x0029;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		struct NONCLIENTMETRICS
		{
			public int cbSize;
			public int iBorderWidth, iScrollWidth, iScrollHeight, iCaptionWidth, iCaptionHeight;
			public FontExtensions.LOGFONT lfCaptionFont;
			public int iSmCaptionWidth, iSmCaptionHeight;
			public FontExtensions.LOGFONT lfSmCaptionFont;
			public int iMenuWidth, iMenuHeight;
			public FontExtensions.LOGFONT lfMenuFont, lfStatusFont, lfMessageFont;
			public int iPaddedBorderWidth;
		}

		[DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
		static extern bool SystemParametersInfo(uint uiAction, uint uiParam, out int pvParam, uint fWinIni);

		[DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
		static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref NONCLIENTMETRICS pvParam, uint fWinIni);

		[DllImport("user32.dll")]
		static extern uint GetDoubleClickTime();

		[DllImport("user32.dll")]
		static extern bool SetProcessDpiAwarenessContext(IntPtr value);

		[DllImport("gdi32.dll")]
		static extern int GetDeviceCaps(IntPtr hdc, int index);

		static DpiMode? dpiMode;
		static double? systemScale;
		static Font systemFont, boldSystemFont;
		static string machineId;

		/// <summary>
		/// The process DPI mode. It is fixed, and the process awareness set to match, on first
		/// read; a value set before that is used when the system supports it, else the most
		/// capable supported mode is. Later sets are ignored.
		/// </summary>
		public static DpiMode DpiMode
		{
			get
			{
				if (!dpiMode.HasValue)
					Fix(DpiMode.Window);
				return dpiMode.Value;
			}
			set
			{
				if (!dpiMode.HasValue)
					Fix(value);
			}
		}

		static void Fix(DpiMode wanted)
		{
			var supported = EnumerateDpiModes().ToList();
			var mode = supported.Contains(wanted) ? wanted : supported.Where(m => m <= wanted).DefaultIfEmpty(DpiMode.Standard).Max();
			if (mode != DpiMode.Standard && Win32.IsApiAvailable("user32.dll", "SetProcessDpiAwarenessContext"))
			{
				var ctx = mode == DpiMode.Window ? Win32.DPI_AWARENESS_CONTEXT.PER_MONITOR_AWARE_V2 : Win32.DPI_AWARENESS_CONTEXT.SYSTEM_AWARE;
				SetProcessDpiAwarenessContext((IntPtr)(long)ctx);
			}
			dpiMode = mode;
		}

		/// <summary>
		/// System DPI over 96: 144 DPI gives 1.5. Always 1 in Standard mode, where the system
		/// scales the windows itself.
		/// </summary>
		public static double SystemScale
		{
			get
			{
				if (!systemScale.HasValue)
				{
					double scale = 1.0;
					if (DpiMode != DpiMode.Standard)
					{
						IntPtr dc = Win32.GetDC(IntPtr.Zero);
						int dpi = GetDeviceCaps(dc, LOGPIXELSX);
						Win32.ReleaseDC(IntPtr.Zero, dc);
						if (dpi > 0)
							scale = dpi / 96.0;
					}
					systemScale = scale;
				}
				return systemScale.Value;
			}
		}

		/// <summary>
		/// The user's extra scale for native forms controls.
		/// </summary>
		public static double FormsScale { get; set; } = 1.0;

		/// <summary>
		/// The user's extra scale for composited (self-drawn) views.
		/// </summary>
		public static double CompositedScale { get; set; } = 1.0;

		public static Vector ScreenNativeToNormalized(Vector point)
		{
			return point / SystemScale;
		}

		public static Monitor MonitorForNativePoint(Vector point)
		{
			return Monitor.FromNativePoint(point);
		}

		/// <summary>
		/// How far the mouse moves before a press becomes a drag.
		/// </summary>
		public static double DragArea
		{
			get { return Win32.GetSystemMetrics(SM_CXDRAG) / SystemScale; }
		}

		/// <summary>
		/// Touch input wobbles more than a mouse: at least ten units before a drag starts.
		/// </summary>
		public static double TouchDragArea
		{
			get { return Math.Max(DragArea, 10.0); }
		}

		public static double DoubleClickArea
		{
			get { return Win32.GetSystemMetrics(SM_CXDOUBLECLK) / SystemScale; }
		}

		/// <summary>
		/// Milliseconds allowed between the clicks of a double click.
		/// </summary>
		public static int DoubleClickTime
		{
			get { return (int)GetDoubleClickTime(); }
		}

		/// <summary>
		/// Milliseconds before a held key starts repeating (setting 0..3 means 250..1000).
		/// </summary>
		public static int KeyboardAutoRepeatDelay
		{
			get
			{
				int delay;
				if (!SystemParametersInfo(SPI_GETKEYBOARDDELAY, 0, out delay, 0))
					delay = 1;
				return (Math.Clamp(delay, 0, 3) + 1) * 250;
			}
		}

		/// <summary>
		/// Milliseconds between repeats (setting 0..31 means about 2.5..30 repeats a second).
		/// </summary>
		public static int KeyboardAutoRepeatInterval
		{
			get
			{
				int speed;
				if (!SystemParametersInfo(SPI_GETKEYBOARDSPEED, 0, out speed, 0))
					speed = 31;
				double perSecond = 2.5 + Math.Clamp(speed, 0, 31) * (27.5 / 31.0);
				return (int)Math.Round(1000.0 / perSecond);
			}
		}

		/// <summary>
		/// True when an integrated or external touch digitizer is ready.
		/// </summary>
		public static bool IsTouchSupported
		{
			get
			{
				int digitizer = Win32.GetSystemMetrics(SM_DIGITIZER);
				return (digitizer & 0x80 /* NID_READY */) != 0 && (digitizer & (0x01 | 0x02 /* NID_INTEGRATED_TOUCH | NID_EXTERNAL_TOUCH */)) != 0;
			}
		}

		/// <summary>
		/// The tablet handedness setting: right-handed users get menus dropped to the left.
		/// </summary>
		public static bool IsUserRightHanded
		{
			get { return Win32.GetSystemMetrics(SM_MENUDROPALIGNMENT) != 0; }
		}

		/// <summary>
		/// The system message-box font.
		/// </summary>
		public static Font SystemFont
		{
			get
			{
				if (systemFont == null)
					systemFont = MessageFont(false);
				return systemFont;
			}
		}

		public static Font BoldSystemFont
		{
			get
			{
				if (boldSystemFont == null)
					boldSystemFont = MessageFont(true);
				return boldSystemFont;
			}
		}

		static Font MessageFont(bool bold)
		{
			var ncm = new NONCLIENTMETRICS();
			ncm.cbSize = Marshal.SizeOf(typeof(NONCLIENTMETRICS));
			string family = "Segoe UI";
			double size = 12;
			if (SystemParametersInfo(SPI_GETNONCLIENTMETRICS, (uint)ncm.cbSize, ref ncm, 0))
			{
				var lf = ncm.lfMessageFont;
				if (!string.IsNullOrEmpty(lf.lfFaceName))
					family = lf.lfFaceName;
				// A negative height is the character height in system pixels.
				if (lf.lfHeight != 0)
					size = Math.Abs(lf.lfHeight) / SystemScale;
			}
			return new Font(family, size, bold);
		}

		/// <summary>
		/// The Windows installation's machine GUID, or the machine name when there is none.
		/// </summary>
		public static string UniqueMachineIdentifier
		{
			get
			{
				if (machineId == null)
				{
					try
					{
						using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
						using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
							machineId = key?.GetValue("MachineGuid") as string;
					}
					catch (Exception)
					{
					}
					if (string.IsNullOrEmpty(machineId))
						machineId = Environment.MachineName;
				}
				return machineId;
			}
		}
	}
}
