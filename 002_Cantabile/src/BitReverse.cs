/// <summary>
/// Reverses the order of the 16 low bits, turning left-aligned canonical Huffman codes into the
/// bit order deflate reads them in.
/// </summary>
internal static class BitReverse
{
	static readonly byte[] Nibbles = { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };

	public static short Reverse(int value)
	{
		return (short)(Nibbles[value & 0xF] << 12
			| Nibbles[(value >> 4) & 0xF] << 8
			| Nibbles[(value >> 8) & 0xF] << 4
			| Nibbles[(value >> 12) & 0xF]);
	}
}
