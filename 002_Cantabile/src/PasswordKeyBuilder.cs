/*
 * Derives a 12-byte key from input bytes. Three 32-bit words start from fixed values and are
 * updated once per input byte through CRC-32 steps and a multiply-add. The three words are then
 * emitted in order, each low byte first. The abstract SymmetricAlgorithm base adds nothing to this
 * static method.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// Key setup for PKWARE traditional encryption.
/// </summary>
internal abstract class PasswordKeyBuilder : SymmetricAlgorithm
{
	protected PasswordKeyBuilder()
	{
	}

	public static byte[] BuildKeyBytes(byte[] inputData)
	{
		if( inputData == null )
		{
			throw new ArgumentNullException( ResourceStrings.byg( -1339215894 ) );
		}

		// Empty input is rejected, so the words are updated at least once.
		if( inputData.Length == 0 )
		{
			throw new ArgumentException( ResourceStrings.byg( -1339216105 ), ResourceStrings.byg( -1339216118 ) );
		}

		// crc (the 96-bit key state!)
		UInt32[] crc_keys = { 0x12345678U, 0x23456789U, 0x34567890U };

		for( int pos = 0; pos < inputData.Length; pos++ )
		{
			crc_keys[ 0 ] = Crc32.ComputeCrc32( crc_keys[ 0 ], inputData[ pos ] );
			// The second word takes in the low byte of the first, then the third is updated from
			// the top byte of the second.
			crc_keys[ 1 ] = crc_keys[ 1 ] + ( byte )( crc_keys[ 0 ] );
			crc_keys[ 1 ] = crc_keys[ 1 ] * 134775813 + 1;
			crc_keys[ 2 ] = Crc32.ComputeCrc32( crc_keys[ 2 ], ( byte )( crc_keys[ 1 ] >> 24 ) );
		}

		// Word 0, then word 1, then word 2, each split little-endian into four bytes.
		return	 new byte[] {
			( byte )( crc_keys[0] ), ( byte )( crc_keys[0] >> 8 ), ( byte )( crc_keys[0] >> 16 ), ( byte )( crc_keys[0] >> 24 ),
			( byte )( crc_keys[1] ), ( byte )( crc_keys[1] >> 8 ), ( byte )( crc_keys[1] >> 16 ), ( byte )( crc_keys[1] >> 24 ),
			( byte )( crc_keys[2] ), ( byte )( crc_keys[2] >> 8 ), ( byte )( crc_keys[2] >> 16 ), ( byte )( crc_keys[2] >> 24 )
			};
	}
}
