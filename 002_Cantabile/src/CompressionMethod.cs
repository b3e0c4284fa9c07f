/// <summary>
/// Compression methods an archive entry may use, with fixed codes.
/// </summary>
internal enum CompressionMethod
{
	Stored = 0,
	Deflated = 8,
	Deflate64 = 9,
	BZip2 = 12,
	WinZipAES = 99,
}
