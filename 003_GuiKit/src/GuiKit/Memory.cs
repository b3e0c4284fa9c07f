/*
 * Copies count bytes from src to dest as raw memory.
 */
using System;

namespace GuiKit
{
	public static class Memory
	{
		public static void Copy(IntPtr dest, IntPtr src, IntPtr count)
		{
			unsafe
			{ Buffer.MemoryCopy((void*)src, (void*)dest, (long)count, (long)count); }
		}
	}
}
