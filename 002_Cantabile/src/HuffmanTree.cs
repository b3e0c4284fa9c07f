/*
 * Builds a table-driven decoder for canonical prefix codes from per-symbol code lengths of up to
 * 15 bits, and provides ready-made fixed literal/length and distance trees. Codes of up to 9 bits
 * resolve in one lookup in a 512-entry main table indexed by the next 9 input bits. Longer codes
 * go through a sub table reached from a negative main entry. Every entry packs the symbol shifted
 * left by 4 with the code length in the low 4 bits, so Decode drops exactly that code's bits from
 * the BitReader.
 */
using System;
using System.Collections.Generic;

internal sealed class HuffmanTree
{
	/// <summary>
	/// Code lengths are stored in 4 bits per entry, so 15 is the largest that fits.
	/// </summary>
	const int MaxBits = 15;

	/// <summary>
	/// Entries 0..511 form the main table and sub tables follow from 512. Negative entries are
	/// sub-table pointers; zero or positive entries hold a symbol and its length.
	/// </summary>
	short[] tree;

	public static HuffmanTree FixedLiteralTree;
	public static HuffmanTree FixedDistanceTree;

	/// <summary>
	/// Any failure while building the fixed trees is rethrown as a FlateException.
	/// </summary>
	static HuffmanTree()
	{
		try
		{
			// Fixed literal/length code lengths
			byte[] codeLengths = new byte[288];
			int i = 0;
			while (i < 144)
				codeLengths[i++] = 8;
			while (i < 256)
				codeLengths[i++] = 9;
			while (i < 280)
				codeLengths[i++] = 7;
			while (i < 288)
				codeLengths[i++] = 8;
			FixedLiteralTree = new HuffmanTree(codeLengths);

			// Fixed distance code lengths
			codeLengths = new byte[32];
			i = 0;
			while (i < 32)
				codeLengths[i++] = 5;
			FixedDistanceTree = new HuffmanTree(codeLengths);
		}
		catch (Exception)
		{
			throw new FlateException(ResourceStrings.GetString(-1339212935));
		}
	}

	public HuffmanTree(IList<byte> codeLengths)
	{
		BuildTree(codeLengths);
	}

	void BuildTree(IList<byte> codeLengths)
	{
		int[] blCount = new int[MaxBits + 1];
		int[] nextCode = new int[MaxBits + 1];

		for (int i = 0; i < codeLengths.Count; i++)
		{
			int bits = codeLengths[i];
			if (bits > 0)
				blCount[bits]++;
		}

		// Work out the first code of each length and the size of the sub tables
		int code = 0;
		// Space for the main table; sub-table sizes are added below.
		int treeSize = 512;
		for (int bits = 1; bits <= MaxBits; bits++)
		{
			nextCode[bits] = code;
			// Codes are kept left-aligned in 16 bits, so each code of this length advances the
			// running code by 1 << (16 - bits).
			code += blCount[bits] << (16 - bits);
			if (bits >= 10)
			{
				// The mask keeps a code's top 9 bits, its main-table prefix. Shifting the span
				// down gives the number of prefixes times 2^(bits-9) entries; for example, 3
				// prefixes whose longest code is 12 bits need 24 entries.
				int start = nextCode[bits] & 0x1ff80;
				int end = code & 0x1ff80;
				treeSize += (end - start) >> (16 - bits);
			}
		}

		tree = new short[treeSize];

		// Set up the pointers from the main table to the sub tables
		int treePtr = 512;
		// Works from the longest length down, so a prefix shared by two lengths points to a sub
		// table sized for the longer one. Sub tables are laid out largest first from 512, which
		// keeps each base a multiple of its size, so OR-ing an index into the base below works.
		for (int bits = MaxBits; bits >= 10; bits--)
		{
			int end = code & 0x1ff80;
			code -= blCount[bits] << (16 - bits);
			for (int start = code & 0x1ff80; start < end; start += 1 << 7)
			{
				// The pointer is stored negated; the low 4 bits hold the longest code length in
				// that sub table.
				tree[BitReverse.Reverse(start)] = (short)((-treePtr << 4) | bits);
				treePtr += 1 << (bits - 9);
			}
		}

		// Fill in the symbols
		for (int symbol = 0; symbol < codeLengths.Count; symbol++)
		{
			int bits = codeLengths[symbol];
			if (bits == 0)
				continue;

			code = nextCode[bits];
			int revCode = BitReverse.Reverse(code);
			if (bits <= 9)
			{
				// A short code is repeated every 1 << bits entries so any following bits hit the
				// same entry; a 7-bit code fills 4 of the 512 slots.
				do
				{
					tree[revCode] = (short)((symbol << 4) | bits);
					revCode += 1 << bits;
				} while (revCode < 512);
			}
			else
			{
				// Finds the prefix's pointer; treeLen is 2 raised to the sub table's longest
				// length, and revCode >> 9 drops the 9 prefix bits already consumed.
				int subTree = tree[revCode & 511];
				int treeLen = 1 << (subTree & 15);
				subTree = -(subTree >> 4);
				do
				{
					tree[subTree | (revCode >> 9)] = (short)((symbol << 4) | bits);
					revCode += 1 << bits;
				} while (revCode < treeLen);
			}
			// Moves to the next canonical code of this length.
			nextCode[bits] = code + (1 << (16 - bits));
		}
	}

	// Returns the next symbol, or -1 if not enough input is available
	public int Decode(BitReader input)
	{
		int lookahead;
		int symbol;

		// A negative peek result is treated as too few bits available.
		if ((lookahead = input.PeekBits(9)) >= 0)
		{
			short entry = tree[lookahead];
			symbol = entry;
			if (entry >= 0)
			{
				input.DropBits(symbol & 15);
				return symbol >> 4;
			}

			int subTree = -(symbol >> 4);
			int bitLength = symbol & 15;
			// Peeks enough bits for the longest code in the sub table.
			if ((lookahead = input.PeekBits(bitLength)) >= 0)
			{
				symbol = tree[subTree | (lookahead >> 9)];
				input.DropBits(symbol & 15);
				return symbol >> 4;
			}

			// Near the end of input, decodes with whatever bits remain and succeeds only if the
			// actual code fits in them.
			int available = input.GetAvailableBits();
			lookahead = input.PeekBits(available);
			symbol = tree[subTree | (lookahead >> 9)];
			if ((symbol & 15) <= available)
			{
				input.DropBits(symbol & 15);
				return symbol >> 4;
			}
			return -1;
		}

		// With fewer than 9 bits left, a main-table entry is used only if it is a symbol, not a
		// pointer, and its code fits in what remains.
		int remaining = input.GetAvailableBits();
		lookahead = input.PeekBits(remaining);
		symbol = tree[lookahead];
		if (symbol >= 0 && (symbol & 15) <= remaining)
		{
			input.DropBits(symbol & 15);
			return symbol >> 4;
		}
		return -1;
	}
}
