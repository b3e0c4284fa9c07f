using System;

/// <summary>
/// CRC-32 of zip and gzip (reflected polynomial 0xEDB88320).
/// </summary>
internal sealed class Crc32
{
	static readonly uint[] Table = BuildTable();

	uint m_Crc = 0xFFFFFFFFU;

	static uint[] BuildTable()
	{
		var table = new uint[256];
		for (uint n = 0; n < 256; n++)
		{
			uint c = n;
			for (int k = 0; k < 8; k++)
				c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : c >> 1;
			table[n] = c;
		}
		return table;
	}

	/// <summary>
	/// One raw update step, with no pre- or post-inversion; the PKWARE key schedule uses it directly.
	/// </summary>
	public static uint ComputeCrc32(uint crc, byte value)
	{
		return Table[(crc ^ value) & 0xFF] ^ (crc >> 8);
	}

	public void Update(ArraySegment<byte> data)
	{
		uint crc = m_Crc;
		for (int i = 0; i < data.Count; i++)
			crc = ComputeCrc32(crc, data.Array[data.Offset + i]);
		m_Crc = crc;
	}

	/// <summary>
	/// The CRC of everything passed to Update so far.
	/// </summary>
	public long GetValue()
	{
		return ~m_Crc;
	}
}
