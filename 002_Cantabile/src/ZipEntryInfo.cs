/// <summary>
/// A record of one archive entry's offset, timestamp, attributes and length.
/// </summary>
internal struct ZipEntryInfo
{
	public long Offset;
	public int Timestamp;
	public int Attributes;
	public long Length;
}
