using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Deflate settings and counters of one DeflateOutputStream; the compression itself is done by
/// System.IO.Compression. Level -1 is the default level, 0 stores and 9 compresses most.
/// noHeader selects raw deflate data instead of the zlib wrapper.
/// </summary>
internal sealed class ZLibStreamEx
{
	int m_Level;
	readonly bool m_NoHeader;
	long m_TotalIn;

	public ZLibStreamEx(int level, bool noHeader)
	{
		SetCompressionLevel(level);
		m_NoHeader = noHeader;
	}

	public void SetCompressionLevel(int level)
	{
		if (level < -1 || level > 9)
			throw new ArgumentOutOfRangeException(nameof(level));
		m_Level = level;
	}

	public int GetCompressionLevel()
	{
		return m_Level;
	}

	/// <summary>
	/// Number of uncompressed bytes taken in so far.
	/// </summary>
	public long GetTotalIn()
	{
		return m_TotalIn;
	}

	internal void AddInput(int count)
	{
		m_TotalIn += count;
	}

	/// <summary>
	/// The compressed form of no data: one empty final block, in the zlib wrapper unless noHeader.
	/// </summary>
	internal byte[] GetEmptyStream()
	{
		if (m_NoHeader)
			return new byte[] { 0x03, 0x00 };
		return new byte[] { 0x78, 0x9C, 0x03, 0x00, 0x00, 0x00, 0x00, 0x01 };
	}

	/// <summary>
	/// Opens the compressor over output, leaving output open when it is disposed.
	/// </summary>
	internal Stream CreateCompressor(Stream output)
	{
		CompressionLevel level;
		if (m_Level == 0)
			level = CompressionLevel.NoCompression;
		else if (m_Level >= 1 && m_Level <= 3)
			level = CompressionLevel.Fastest;
		else if (m_Level >= 8)
			level = CompressionLevel.SmallestSize;
		else
			level = CompressionLevel.Optimal;
		if (m_NoHeader)
			return new DeflateStream(output, level, true);
		return new ZLibStream(output, level, true);
	}
}
