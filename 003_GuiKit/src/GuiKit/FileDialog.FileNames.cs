/*
 * Converts native dialog results into managed strings and full paths.
 */
namespace GuiKit
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.IO;
	using GuiKit.WinInterop;

	// https://msdn.microsoft.com/en-us/library/windows/desktop/bb776913(v=vs.85).aspx
	// https://msdn.microsoft.com/en-us/library/windows/desktop/ms646839(v=vs.85).aspx

	public partial class FileDialog
	{
		/// <summary>
		/// Reads consecutive null-terminated strings until an empty one, which marks the end of the
		/// table. Each step advances length*2+2 bytes past the characters and their terminator, so
		/// "a.txt" moves the pointer 12 bytes.
		/// </summary>
		private IEnumerable<string> ParseStringTable(IntPtr intPtr)
		{
			while (true)
			{
				var text = Marshal.PtrToStringAuto(intPtr);
				if (text.Length == 0)
					yield break;

				intPtr = intPtr + (text.Length * 2 + 2);

				yield return text;
			}
		}

		private IEnumerable<string> CollectFilenames()
		{
			// Joins each stored name to the stored directory with Path.Combine.
			foreach (var fn in fileNames)
				yield return Path.Combine(directory, fn);
		}
	}
}
