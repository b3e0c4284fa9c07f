/*
 * Keeps a flat byte array of chunks, each a 4-byte header of little-endian 16-bit type and 16-bit
 * payload size followed by the payload, with the whole array limited to 65535 bytes. FindChunk
 * scans the headers in order and leaves the read cursor, mBlockStart, at the start of the matching
 * payload. The Read methods then advance that cursor and are held inside the payload by Require.
 * Writing a chunk goes either through AddChunk directly or through BeginWrite, the Write methods
 * and EndWrite, which collect bytes in a MemoryStream. In both cases any chunk of the same type is
 * replaced and the new chunk is appended at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

/// <summary>
/// Structured data container of typed, length-prefixed chunks.
/// </summary>
internal sealed class ChunkBuffer : IDisposable
{
	//~ Constructors .........................................................

	public ChunkBuffer()
	{
		Clear();
	}

	public ChunkBuffer( byte[] data )
	{
		if( data == null )
		{
			mData = new byte[0];
		}
		else
		{
			mData = data;
		}
	}

	//~ Methods ..............................................................

	/// <summary>
	/// Fetch the raw data.
	/// </summary>
	public byte[] LoadRecord()
	{
		// The limit covers the whole array, headers included. A copy is returned, so callers
		// cannot change the stored data.
		if( GetLength() > UInt16.MaxValue )
		{
			throw new ChunkFormatException( ResourceStrings.byg( -1339215285 ) );
		}

		return (byte[])mData.Clone();
	}

	/// <summary>
	/// Reset the data block to the blank state
	/// </summary>
	public void Clear()
	{
		// An array that is already empty is kept instead of being reallocated.
		if( ( mData == null ) || ( mData.Length > 0 ) )
		{
			mData = new byte[ 0 ];
		}
	}

	/// <summary>
	/// Return the total size of the buffer
	/// </summary>
	public int GetLength()
	{
		return mData.Length;
	}

	/// <summary>
	/// Return a stream for the specified block
	/// </summary>
	public Stream OpenStream( int TypeID )
	{
		Stream Result = null;

		if( FindChunk( TypeID ) )
		{
			// The read-only stream covers only the payload, not its header; Result stays null when
			// the type is absent.
			Result = new System.IO.MemoryStream( mData, mBlockStart, mPayloadSize, false );
		}

		return Result;
	}

	/// <summary>
	/// Return the specified record
	/// </summary>
	public T Service<T>() where T : class, IByteSink, new()
	{
		T Result = new T();

		// The record's own type picks the chunk, and the payload range is passed to its Write.
		// When nothing matches, the result is null.
		if( FindChunk( ( int )Result.GetRecordType() ) )
		{
			Result.Write( mData, mPayloadStart, mPayloadSize );
			return Result;
		}
		else
		{
			return default( T );
		}
	}

	public int GetChunkLength()
	{
		return mPayloadSize;
	}

	public int GetReadPosition()
	{
		return mBlockStart;
	}

	public int GetRemainingBytes()
	{
		// A successful FindChunk sets the payload start to 4 or more, since every payload follows
		// a header, and no further than the end of the data. The result is the number of bytes
		// between the cursor and the payload end.
		if( ( mPayloadStart > mData.Length ) || ( mPayloadStart < 4 ) )
		{
			throw new ChunkFormatException( ResourceStrings.byg( -1339215251 ) );
		}

		return ( mPayloadStart + mPayloadSize ) - mBlockStart;
	}

	public bool FindChunk( int TypeID )
	{
		// These defaults are what a failed search leaves: payload start at the end of the data and
		// size zero. currType starts one below TypeID so the loop runs at least once.
		mPayloadStart = mData.Length;
		mPayloadSize = 0;
		mBlockStart = 0;

		int currSize = mPayloadStart;
		int currType = TypeID - 1;

		// A header needs four bytes, so the scan stops once fewer remain. After a header is read
		// the cursor sits on its payload, and a chunk of another type is skipped by its size.
		// Example: bytes 01 00 02 00 AA BB 05 00 01 00 CC searched for type 5: type 1 of size 2
		// moves the cursor from 4 to 6, then type 5 of size 1 is found with its payload at offset
		// 10.
		while( ( currType != TypeID ) && ( mBlockStart < ( mData.Length - 3 ) ) )
		{
			currType = ReadHeaderUInt16();
			currSize = ReadHeaderUInt16();
			if( currType != TypeID )
			{
				mBlockStart += currSize;
			}
		}

		// A matching type whose payload would run past the end of the array counts as not found.
		bool Result = ( currType == TypeID ) && ( ( mBlockStart + currSize ) <= mData.Length );

		if( Result )
		{
			mPayloadStart = mBlockStart;
			mPayloadSize = currSize;
		}

		return Result;
	}

	/// <summary>
	/// Write a record to the payload.
	/// </summary>
	public void AddRecord( IByteSink val )
	{
		if( val == null )
		{
			throw new ArgumentNullException( ResourceStrings.byg( -1339214942 ) );
		}

		AddChunk( ( int )val.GetRecordType(), val.ToBytes() );
	}

	/// <summary>
	/// Create a new block and append it to the payload.
	/// </summary>
	public void AddChunk( int TypeID, byte[] payload )
	{
		// The type and the payload length must each fit their 16-bit header field; a null payload
		// writes a chunk with an empty payload.
		if( TypeID > UInt16.MaxValue || TypeID < 0 )
		{
			throw new ArgumentOutOfRangeException( ResourceStrings.byg( -1339214929 ) );
		}

		int plSize = ( payload == null ) ? 0 : payload.Length;
		if( plSize > UInt16.MaxValue )
		{
			throw new ArgumentOutOfRangeException( ResourceStrings.byg( -1339214888 ), ResourceStrings.byg( -1339214907 ) );
		}

		// When a chunk of this type exists, its payload and header are subtracted before the limit
		// check. Example: 20 bytes holding a type-3 chunk with 6 payload bytes, replaced by 10
		// bytes, gives 20 + 10 + 4 - 10 = 24.
		int newSize = mData.Length + plSize + 4;

		if( FindChunk( TypeID ) )
		{
			newSize -= GetChunkLength() + 4;
		}

		if( newSize > UInt16.MaxValue )
		{
			throw new ChunkFormatException( ResourceStrings.byg( -1339215285 ) );
		}

		// Removal happens only after the size check passes, so a rejected add leaves the old chunk
		// in place.
		RemoveChunk( TypeID );

		byte[] newData = new byte[ newSize ];
		mData.CopyTo( newData, 0 );

		int i = mData.Length;
		mData = newData;
		// The header is written at the old end of the data, and the payload follows it.
		WriteHeaderUInt16( ref i, TypeID );
		WriteHeaderUInt16( ref i, plSize );

		if( payload != null )
		{
			payload.CopyTo( newData, i );
		}
	}

	/// <summary>
	/// Start composing a payload block into an intermediate buffer.
	/// </summary>
	public void BeginWrite()
	{
		// The Write methods use this stream, so BeginWrite must come first. EndWrite then turns
		// the collected bytes into one chunk and drops the stream.
		mBitStream = new MemoryStream();
	}

	public void EndWrite( int TypeID )
	{
		byte[] Result = mBitStream.ToArray();
		mBitStream = null;
		AddChunk( TypeID, Result );
	}

	public void WriteByte( byte val )
	{
		mBitStream.WriteByte( val );
	}

	public void WriteBytes( byte[] val )
	{
		if( val == null )
		{
			throw new ArgumentNullException( ResourceStrings.byg( -1339214880 ) );
		}

		mBitStream.Write( val, 0, val.Length );
	}

	public void WriteUInt16( int data )
	{
		// Little-endian, low byte first: 0x1234 writes 34 then 12. WriteInt32 and WriteInt64 are
		// built from two halves each, low half first.
		WriteByte( ( byte )data ); WriteByte( ( byte )( data >> 8 ) );
	}

	public void WriteInt32( int data )
	{
		WriteUInt16( data ); WriteUInt16( data >> 16 );
	}

	public void WriteInt64( long data )
	{
		WriteInt32( ( int )( data & 0xFFFFFFFFL ) );
		WriteInt32( ( int )( data >> 32 ) );
	}

	public bool RemoveChunk( int TypeID )
	{
		bool Result = false;

		if( FindChunk( TypeID ) )
		{
			Result = true;
			// After FindChunk the cursor is on the payload, so its header starts 4 bytes earlier.
			// The bytes before the header and after the payload are joined into the new array.
			int preserveStart = mBlockStart - 4;
			byte[] newData = new byte[ mData.Length - ( GetChunkLength() + 4 ) ];

			Array.Copy( mData, 0, newData, 0, preserveStart );

			int oldStart = preserveStart + GetChunkLength() + 4;
			Array.Copy( mData, oldStart, newData, preserveStart, mData.Length - oldStart );

			mData = newData;
		}

		return Result;
	}

	public long ReadInt64()
	{
		Require( 8 );

		// Require(8) checks room for both halves up front. The low half is masked so its sign bit
		// does not fill the upper 32 bits, for example -1 becomes 0xFFFFFFFF.
		return ( ReadInt32() & 0xFFFFFFFFL ) | ( ( long )ReadInt32() << 32 );
	}

	public int ReadInt32()
	{
		Require( 4 );

		// Assembled little-endian; a top byte of 0x80 or more makes the result negative.
		int val = ( mData[ mBlockStart ] ) +
				  ( mData[ mBlockStart + 1 ] << 8 ) +
				  ( mData[ mBlockStart + 2 ] << 16 ) +
				  ( mData[ mBlockStart + 3 ] << 24 );

		mBlockStart += 4;

		return val;
	}

	public int ReadUInt16()
	{
		Require( 2 );

		int val = ( mData[ mBlockStart ] ) +
				  ( mData[ mBlockStart + 1 ] << 8 );

		mBlockStart += 2;

		return val;
	}

	public int ReadByte()
	{
		int val = -1;
		// At the end of the payload this returns -1 instead of throwing as the other readers do.
		if( mBlockStart < mData.Length && ( mPayloadStart + mPayloadSize ) > mBlockStart )
		{
			val = mData[ mBlockStart ];
			mBlockStart++;
		}

		return val;
	}

	public void SkipBytes( int count )
	{
		Require( count );

		mBlockStart += count;
	}

	private void Require( int count )
	{
		if( ( mPayloadStart > mData.Length ) || ( mPayloadStart < 4 ) )
		{
			throw new ChunkFormatException( ResourceStrings.byg( -1339215251 ) );
		}

		// The read must end inside the current payload.
		if( mBlockStart > ( mPayloadStart + mPayloadSize ) - count )
		{
			throw new ChunkFormatException( ResourceStrings.byg( -1339214867 ) );
		}

		// A read that would end inside the first four bytes, such as one with a negative count, is
		// rejected.
		if( ( mBlockStart + count ) < 4 )
		{
			throw new ChunkFormatException( ResourceStrings.byg( -1339215099 ) );
		}
	}

	private int ReadHeaderUInt16()
	{
		// Header reads are bounded by the whole array, not by a payload.
		if( mBlockStart > mData.Length - 2 )
		{
			throw new ChunkFormatException( ResourceStrings.byg( -1339214867 ) );
		}

		int val = ( mData[ mBlockStart ] ) +
				  ( mData[ mBlockStart + 1 ] << 8 );

		mBlockStart += 2;

		return val;
	}

	private void WriteHeaderUInt16( ref int index, int value )
	{
		mData[ index ] = ( byte )value;
		mData[ index + 1 ] = ( byte )( value >> 8 );
		index = index + 2;
	}

	public void Dispose()
	{
		// Only a write stream left open by BeginWrite is released.
		if( mBitStream != null )
		{
			mBitStream.Dispose();
		}
	}

	//~ Fields ...............................................................

	private int mBlockStart;
	private int mPayloadStart;
	private int mPayloadSize;
	private MemoryStream mBitStream;
	private byte[] mData;
}
