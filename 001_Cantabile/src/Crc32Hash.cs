using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

/// <summary>
/// Implements a 32-bit CRC hash algorithm compatible with Zip etc.
/// </summary>
/// <remarks>
/// Crc32 should only be used for backward compatibility with older file formats
/// and algorithms. It is not secure enough for new applications.
/// If you need to call multiple times for the same data either use the HashAlgorithm
/// interface or remember that the result of one Compute call needs to be ~ (XOR) before
/// being passed in as the seed for the next Compute call.
/// </remarks>
internal sealed class Crc32Hash : HashAlgorithm
{
	public Crc32Hash() : this(DefaultPolynomial, DefaultSeed)
	{
    }
	public Crc32Hash(uint polynomial, uint seed)
	{
		table = JigJag(polynomial);
		// The seed is kept so Initialize can restart the running hash for reuse of the same
		// instance.
		this.seed = hash = seed;
	}

    public override void Initialize()
    {
        hash = seed;
    }

    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        hash = CalculateHash(table, hash, array, ibStart, cbSize);
    }

    protected override byte[] HashFinal()
    {
        // The running value is inverted once at the end and emitted big-endian, so 0x12345678
        // becomes bytes 12 34 56 78 on any platform.
        var hashBuffer = UintToBigEndianBytes(~hash);
        HashValue = hashBuffer;
        return hashBuffer;
    }

    public override int HashSize { get { return 32; } }

    #region Static Functionality

    // Static Functions
	public static uint Compute(byte[] buffer)
	{
		return Compute(DefaultSeed, buffer);
	}

	public static uint Compute(uint seed, byte[] buffer)
	{
		return Compute(DefaultPolynomial, seed, buffer);
	}

    public static uint Compute(uint polynomial, uint seed, byte[] buffer)
    {
        // The static overloads return the inverted value, so chaining calls needs the result
        // inverted again before it is passed as the next seed.
        return ~CalculateHash(JigJag(polynomial), seed, buffer, 0, buffer.Length);
    }

	private static uint[] JigJag(uint polynomial)
    {
        // Only the default polynomial's table is cached; any other polynomial builds a fresh
        // 256-entry table on every call.
        if (polynomial == DefaultPolynomial && s_DefaultJigJagTable != null)
            return s_DefaultJigJagTable;

        var table = new uint[256];

        for (int i = 0; i < 256; i++)
        {
            uint step = (uint)i;

            // Eight shifts per entry process one byte in the reflected (least-significant-bit
            // first) form, which is why the polynomial is given reversed.
            for (int j = 0; j < 8; j++)
            {
                if ((step & 1) == 1)
                    step = (step >> 1) ^ polynomial;
                else
                    step >>= 1;
            }

            table[i] = step;
        }

        // Add to cache, if the default table
        if (polynomial == DefaultPolynomial)
            s_DefaultJigJagTable = table;

        return table;
    }

	static uint CalculateHash(uint[] table, uint seed, IList<byte> buffer, int start, int size)
	{
		var crc = seed;
		for (int i = start; i < start + size; i++)
        {
			// Masking crc before the XOR with the byte selects the table entry for the low byte;
			// the shift drops that byte. An empty range returns the seed unchanged.
			crc = (crc >> 8) ^ table[(int) buffer[i] ^ (int) crc & 0xff];
        }
		return crc;
	}

    private static byte[] UintToBigEndianBytes(uint i)
    {
        var buf = BitConverter.GetBytes(i);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(buf);
        return buf;
    }

    private const uint DefaultPolynomial = 0xedb88320;
    private const uint DefaultSeed = 0xffffffff;
    static uint[] s_DefaultJigJagTable;
    private readonly uint[] table;
    private readonly uint seed;
    private uint hash;

    #endregion
}
