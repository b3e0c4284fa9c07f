using System;

/// <summary>
/// The CRC-32 of bzip2 blocks: polynomial 0x04C11DB7, most significant bit first.
/// </summary>
internal sealed class ModelBitDecoder : IByteWriter
{
	static readonly uint[] Table = BuildTable();

	uint m_Crc = 0xFFFFFFFFU;

	static uint[] BuildTable()
	{
		var table = new uint[256];
		for (uint n = 0; n < 256; n++)
		{
			uint c = n << 24;
			for (int k = 0; k < 8; k++)
				c = (c & 0x80000000U) != 0 ? (c << 1) ^ 0x04C11DB7U : c << 1;
			table[n] = c;
		}
		return table;
	}

	public void WriteByte(int value)
	{
		m_Crc = (m_Crc << 8) ^ Table[((m_Crc >> 24) ^ (uint)value) & 0xFF];
	}

	public void WriteBytes(byte[] data)
	{
		foreach (byte b in data)
			WriteByte(b);
	}

	public void WriteSegment(ArraySegment<byte> data)
	{
		for (int i = 0; i < data.Count; i++)
			WriteByte(data.Array[data.Offset + i]);
	}

	/// <summary>
	/// Returns the CRC of the bytes written since the last call and starts a new one.
	/// </summary>
	internal uint TakeValue()
	{
		uint value = ~m_Crc;
		m_Crc = 0xFFFFFFFFU;
		return value;
	}
}
