using System;
using System.IO;

/// <summary>
/// Files served by the built-in web server: a folder or a zip archive. Paths are relative to the
/// source.
/// </summary>
internal interface FileSourceBase
{
    bool FileExists(string fileName);
    bool DirectoryExists(string directoryName);
    Stream OpenFileStream(string fileName);
    DateTime GetFileLastWriteTime(string fileName);
}
