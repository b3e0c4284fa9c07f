using System;
using System.Runtime.InteropServices;

namespace GuiKit.Audio.WinInterop {
	[StructLayout(LayoutKind.Sequential)]
	public struct PROPERTYKEY {
		public Guid fmtid;
		public int pid;

		public PROPERTYKEY(Guid fmtid, int pid) {
			this.fmtid = fmtid;
			this.pid = pid;
		}

		/// <summary>
		/// PKEY_Device_FriendlyName, e.g. "Speakers (High Definition Audio)".
		/// </summary>
		public static readonly PROPERTYKEY DeviceFriendlyName =
			new PROPERTYKEY(new Guid("A45C254E-DF1C-4EFD-8020-67D146A850E0"), 14);
	}
}
