/*
 * Resolves file and directory names against one folder path fixed at construction, and answers
 * existence, last-write-time and open-for-read queries on the local file system.
 */
using System;
using System.IO;

internal class FolderFileSource : FileSourceBase
{
	public FolderFileSource(string path)
	{
		this.folderPath = path;
	}

	string folderPath;

	public string GetFolderPath()
	{
		return this.folderPath;
	}

	public virtual bool FileExists(string fileName)
	{
		return File.Exists(Path.Combine(this.folderPath, fileName));
	}

	public virtual bool DirectoryExists(string directoryName)
	{
		return Directory.Exists(Path.Combine(this.folderPath, directoryName));
	}

	public virtual Stream OpenFileStream(string fileName)
	{
		// The caller owns the returned read-only stream and must dispose it.
		return File.OpenRead(Path.Combine(this.folderPath, fileName));
	}

	public virtual DateTime GetFileLastWriteTime(string fileName)
	{
		return File.GetLastWriteTime(Path.Combine(this.folderPath, fileName));
	}
}
