/*
 * Converts between absolute paths and paths relative to a directory, or to a file's directory, by
 * going through Uri.
 */
using System;
using System.IO;

static class PathHelpers
{
	public static string MakeRelativeToFile(string file, string path)
	{
		return MakeRelativePath(Path.GetDirectoryName(file), path);
	}

	public static string MakeRelativePath(string fromDirectory, string toPath)
	{
		try
		{
			// Without a trailing separator, Uri treats the last folder as a file. From C:\a\b to
			// C:\a\b\c.txt would then give b\c.txt instead of c.txt.
			if (!fromDirectory.EndsWith(new string(Path.DirectorySeparatorChar, 1)))
				fromDirectory = fromDirectory + Path.DirectorySeparatorChar.ToString();

			var fromUri = new Uri(fromDirectory);
			var toUri = new Uri(toPath);
			return Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString().Replace('/', Path.DirectorySeparatorChar));
		}
		catch
		{
			// Any failure returns toPath unchanged, such as a relative toPath or a null
			// fromDirectory.
			return toPath;
		}
	}

	public static string CombineWithFile(string file, string path)
	{
		// As MakeRelativePath, no path gives no path.
		if (path == null)
			return null;
		string combined = Path.Combine(Path.GetDirectoryName(file), path);
		// Going through Uri resolves ".." segments. For a file in C:\a and the path ..\b.txt, the
		// result is C:\b.txt.
		return Uri.UnescapeDataString(new Uri(combined).LocalPath);
	}
}
