using System;
using System.Runtime.InteropServices;

namespace GuiKit.Audio.WinInterop {
	/// <summary>
	/// Only the type tag and the pointer member are read; the size covers the 64-bit layout (24
	/// bytes). Release the contents with PropVariantClear.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct PROPVARIANT {
		public const ushort VT_EMPTY = 0;
		public const ushort VT_BSTR = 8;
		public const ushort VT_LPWSTR = 31;

		[FieldOffset(0)] public ushort vt;
		[FieldOffset(8)] public IntPtr pointerValue;
		[FieldOffset(16)] IntPtr reserved;

		/// <summary>
		/// The string types as string; anything else as null.
		/// </summary>
		public object ToObject() {
			switch (vt) {
				case VT_LPWSTR:
					return Marshal.PtrToStringUni(pointerValue);
				case VT_BSTR:
					return Marshal.PtrToStringBSTR(pointerValue);
				default:
					return null;
			}
		}

		[DllImport("ole32.dll")]
		public static extern int PropVariantClear(ref PROPVARIANT pvar);
	}
}
