/// <summary>
/// A bzip2 stream with a bad header, block or checksum.
/// </summary>
internal sealed class Bzip2Exception : CorruptDataException
{
	public Bzip2Exception(string message)
		: base(message) { }
}
