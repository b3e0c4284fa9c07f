using System.IO;

internal sealed class FileStreamSource : StreamSource {
    private readonly string _file;

    /// <summary>
    /// The path is only stored; a missing file fails later, in OpenStream.
    /// </summary>
    public FileStreamSource(string file) {
        _file = file;
    }

    public Stream OpenStream() {
        // FileShare.Read lets other readers open the file concurrently but blocks writers while
        // open.
        return File.Open(_file, FileMode.Open, FileAccess.Read, FileShare.Read);
    }
}
