/*
 * Copies one stream into another through InflateStream to decompress, or through
 * GzipCompressStream to compress. closeStreams is passed on as the wrapper's stream-owner flag,
 * and it also decides whether the other stream is disposed in a finally block, even when the copy
 * fails.
 */
using System;

internal static class StreamCodec
{
	public static void Inflate( System.IO.Stream input, System.IO.Stream output, bool closeStreams )
	{
		if( input == null )
		{
			throw new ArgumentNullException( ResourceStrings.byg( -1339217639 ), ResourceStrings.byg( -1339217662 ) );
		}

		if( output == null )
		{
			throw new ArgumentNullException( ResourceStrings.byg( -1339217601 ), ResourceStrings.byg( -1339217624 ) );
		}

		try
		{
			using( var flate = new InflateStream( input ) )
			{
				flate.SetStreamOwner( closeStreams );
				// Decompressed data is copied in chunks of up to 4096 bytes.
				StreamUtil.Copy( flate, output, new byte[ 4096 ] );
			}
		}
		finally
		{
			if( closeStreams )
			{
				output.Dispose();
			}
		}
	}

	public static void Deflate( System.IO.Stream input, System.IO.Stream output, bool closeStreams, int blkSize, int level )
	{
		if( input == null )
		{
			throw new ArgumentNullException( ResourceStrings.byg( -1339217596 ), ResourceStrings.byg( -1339217662 ) );
		}

		if( output == null )
		{
			throw new ArgumentNullException( ResourceStrings.byg( -1339217551 ), ResourceStrings.byg( -1339217624 ) );
		}

		// The block size must be at least 512 and the level from 0 to 9. The copy buffer is also
		// blkSize bytes long.
		if( blkSize < 512 )
		{
			throw new ArgumentOutOfRangeException( ResourceStrings.byg( -1339217542 ), ResourceStrings.byg( -1339217561 ) );
		}

		if( ( level < 0 ) || ( level > 9 ) )
		{
			throw new ArgumentOutOfRangeException( ResourceStrings.byg( -1339217266 ), ResourceStrings.byg( -1339217221 ) );
		}

		try
		{
			using( var flate = new GzipCompressStream( output, blkSize ) )
			{
				flate.SetCompressionLevel( level );
				flate.SetStreamOwner( closeStreams );
				StreamUtil.Copy( input, flate, new byte[ blkSize ] );
			}
		}
		finally
		{
			if( closeStreams )
			{
				// The input is disposed only when closeStreams is set; the output's fate depends
				// on the wrapper's owner flag.
				input.Dispose();
			}
		}
	}
}
