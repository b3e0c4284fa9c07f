using System;
using System.IO;

/// <summary>
/// Reads a byte stream as bits, least significant bit of each byte first (the deflate order).
/// </summary>
internal sealed class BitReader
{
	readonly Stream m_Input;
	uint m_Buffer;
	int m_BitCount;

	public BitReader(Stream input)
	{
		m_Input = input ?? throw new ArgumentNullException(nameof(input));
	}

	/// <summary>
	/// Returns the next bitCount bits (at most 16) without consuming them, or -1 when the input
	/// ends first.
	/// </summary>
	public int PeekBits(int bitCount)
	{
		while (m_BitCount < bitCount)
		{
			int next = m_Input.ReadByte();
			if (next < 0)
				return -1;
			m_Buffer |= (uint)next << m_BitCount;
			m_BitCount += 8;
		}
		return (int)(m_Buffer & ((1U << bitCount) - 1));
	}

	public void DropBits(int bitCount)
	{
		m_Buffer >>= bitCount;
		m_BitCount -= bitCount;
	}

	/// <summary>
	/// Bits read from the input and not yet dropped.
	/// </summary>
	public int GetAvailableBits()
	{
		return m_BitCount;
	}
}
