/*
 * Serves files from a file source in answer to web requests. ServeAsync answers only one HTTP
 * method and turns the request path into a path relative to the source. It then streams that file
 * with its last-write time and MIME type. ResolvePath rejects any path that climbs with ".." or is
 * rooted. It then tries the exact file, then a directory's default documents, then an
 * extensionless name with each default extension added.
 */
using System.IO;
using System.Threading.Tasks;

internal sealed class FileRequestHandler : HandlerBase, IAsyncHandler
{
	private FileSourceBase fileSource;
	public string[] defaultDocuments = new string[] { StringTable2.Get(-1951956410) };
	public string[] defaultExtensions = new string[] { StringTable2.Get(-1952183165) };

	public FileRequestHandler(string folder)
	{
		fileSource = new FolderFileSource(folder);
	}

	public FileRequestHandler(FileSourceBase fileSource)
	{
		this.fileSource = fileSource;
	}

	public async Task ServeAsync(WebRequestContext context)
	{
		// The method is compared ignoring case, and any other method gets no response from this
		// handler.
		if (string.Compare(StringTable2.Get(-1952114776), context.Request().HttpMethod, true) != 0)
			return;

		string path = ResolvePath(context);
		if (path == null)
			return;

		using (Stream stream = fileSource.OpenFileStream(path))
		{
			await FileResponseExtensions.WriteStreamAsync(context, stream, fileSource.GetFileLastWriteTime(path), MimeResolver.GetMimeType(path), true);
		}
	}

	private string ResolvePath(WebRequestContext context)
	{
		string path = context.CurrentPath;
		// Only one leading separator is removed, so the path becomes relative to the file source.
		if (path.StartsWith(StringTable2.Get(-1952080644)))
			path = path.Substring(1);

		if (Path.DirectorySeparatorChar != '/')
			path = path.Replace('/', Path.DirectorySeparatorChar);

		// This check runs after the separator conversion, so ".." is caught whichever slash style
		// the request used.
		if (!IsRelativeWithinSource(path))
			return null;

		if (fileSource.FileExists(path))
			return path;

		if (fileSource.DirectoryExists(path))
		{
			// A directory requested without the trailing separator is redirected to the same path
			// with it added, and nothing is served on this request.
			if (!context.OriginalPath.EndsWith(StringTable2.Get(-1952080644)))
			{
				context.Redirect(context.OriginalPath + StringTable2.Get(-1952080644), true);
				return null;
			}

			foreach (string document in defaultDocuments)
			{
				string candidate = Path.Combine(path, document);
				if (fileSource.FileExists(candidate))
					return candidate;
			}
		}
		else if (string.IsNullOrEmpty(Path.GetExtension(path)))
		{
			foreach (string extension in defaultExtensions)
			{
				if (fileSource.FileExists(path + extension))
					return path + extension;
			}
		}

		return null;
	}

	private static bool IsRelativeWithinSource(string path)
	{
		foreach (string segment in path.Split('/', '\\'))
		{
			if (segment == "..")
				return false;
		}
		return !Path.IsPathRooted(path);
	}
}
