/*
 * Copies a struct of type T between its managed form and unmanaged memory at ptr, using Marshal.
 */
using System;
using System.Runtime.InteropServices;

namespace GuiKit
{
	[ComVisible(false)]
	public static class MarshalStruct
	{
		public static T FromPointer<T>(IntPtr ptr) where T : struct
		{
			return (T)Marshal.PtrToStructure(ptr, typeof(T));
		}

		public static void ToPointer<T>(T t, IntPtr ptr, bool deleteOld) where T : struct
		{
			Marshal.StructureToPtr(t, ptr, deleteOld);
		}
	}
}
