using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace GuiKit
{
	/// <summary>
	/// Facts about the running platform and hand-offs to the OS shell: opening documents, links
	/// and folders, showing files in Explorer and launching command lines.
	/// </summary>
	public static class Platform
	{
		public static bool IsWindows => OperatingSystem.IsWindows();

		public static bool IsOSX => OperatingSystem.IsMacOS();

		public static bool IsX64 => Environment.Is64BitProcess;

		public static string Name => IsOSX ? "OSX" : "Windows";

		/// <summary>
		/// The roaming per-user application data folder.
		/// </summary>
		public static string AppDataFolder => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

		/// <summary>
		/// Opens a link with the user's default handler (the browser for http links).
		/// </summary>
		public static void OpenURL(string url)
		{
			if (!string.IsNullOrEmpty(url))
				ShellOpen(url, null, null);
		}

		/// <summary>
		/// Opens a document with the program registered for its type.
		/// </summary>
		public static void OpenFile(string path)
		{
			if (!string.IsNullOrEmpty(path))
				ShellOpen(path, null, Path.GetDirectoryName(path));
		}

		public static void OpenFolderInShell(string folder)
		{
			if (!string.IsNullOrEmpty(folder))
				ShellOpen(folder, null, null);
		}

		public static void SelectFileInShell(string path)
		{
			SelectFilesInShell(new[] { path });
		}

		/// <summary>
		/// Opens the folder of the first file in Explorer with the given files of that folder
		/// selected.
		/// </summary>
		public static void SelectFilesInShell(IEnumerable<string> paths)
		{
			var files = paths.Where(x => !string.IsNullOrEmpty(x)).Select(Path.GetFullPath).ToList();
			if (files.Count == 0)
				return;
			string folder = Path.GetDirectoryName(files[0]);
			files = files.Where(x => string.Equals(Path.GetDirectoryName(x), folder, StringComparison.OrdinalIgnoreCase)).ToList();

			IntPtr folderPidl = ILCreateFromPathW(folder);
			var items = files.Select(ILCreateFromPathW).Where(x => x != IntPtr.Zero).ToArray();
			try
			{
				if (folderPidl == IntPtr.Zero || SHOpenFolderAndSelectItems(folderPidl, (uint)items.Length, items, 0) != 0)
					ShellOpen("explorer.exe", "/select,\"" + files[0] + "\"", null);
			}
			finally
			{
				foreach (var pidl in items)
					ILFree(pidl);
				if (folderPidl != IntPtr.Zero)
					ILFree(folderPidl);
			}
		}

		/// <summary>
		/// Runs a command line: the first word (quoted if it holds spaces) is the program or
		/// document, the rest its arguments. directory, when given, is the working folder.
		/// </summary>
		public static void Exec(string commandLine, string directory)
		{
			commandLine = (commandLine ?? string.Empty).Trim();
			if (commandLine.Length == 0)
				return;

			string file, args;
			if (commandLine[0] == '"')
			{
				int end = commandLine.IndexOf('"', 1);
				file = end < 0 ? commandLine.Substring(1) : commandLine.Substring(1, end - 1);
				args = end < 0 ? string.Empty : commandLine.Substring(end + 1).Trim();
			}
			else
			{
				int space = commandLine.IndexOf(' ');
				file = space < 0 ? commandLine : commandLine.Substring(0, space);
				args = space < 0 ? string.Empty : commandLine.Substring(space + 1).Trim();
			}
			ShellOpen(file, args, string.IsNullOrWhiteSpace(directory) ? null : directory);
		}

		static void ShellOpen(string file, string args, string directory)
		{
			var psi = new ProcessStartInfo(file) { UseShellExecute = true };
			if (!string.IsNullOrEmpty(args))
				psi.Arguments = args;
			if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
				psi.WorkingDirectory = directory;
			using (Process.Start(psi))
			{
			}
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		static extern IntPtr ILCreateFromPathW(string path);

		[DllImport("shell32.dll")]
		static extern void ILFree(IntPtr pidl);

		[DllImport("shell32.dll")]
		static extern int SHOpenFolderAndSelectItems(IntPtr pidlFolder, uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, uint flags);
	}
}
