/*
 * Writes archive entries as 512-byte records through an EncryptionEngine, while reads, seeks,
 * length and flush go straight to the inner stream. Each entry begins with BeginEntry, which
 * writes its header records and the declared data length. Write then gathers data into whole
 * records and keeps any partial tail in PendingBuffer. FinishEntry zero-pads that tail into a last
 * record and throws if fewer bytes arrived than declared. Complete, also run once by Dispose,
 * finishes an entry still short of its length and then writes two all-zero records.
 */
using System;
using System.IO;
using GuiKit;

internal sealed class PaddedEntryStream : Stream
{
	public PaddedEntryStream( Stream fileInputStream ) : this( fileInputStream, 20 )
	{
	}

	public PaddedEntryStream( Stream fileInputStream, int blockFactor )
	{
		if( fileInputStream == null )
		{
			throw new ArgumentNullException( ResourceStrings.byg( -1339212474 ) );
		}

		InnerStream = fileInputStream;
		// The block factor, 20 by default, goes to the engine. Both buffers are 512 bytes, the
		// record size the Write loop steps by.
		Engine = EncryptionEngine.Create( fileInputStream, blockFactor );
		PendingBuffer = new byte[ 512 ];
		HeaderBuffer = new byte[ 512 ];
	}

	public bool IsEncryptionActive()
	{
		// These read and set the engine's stream-owner flag.
		return Engine.IsStreamOwner();
	}

	public void SetEncryptionActive( bool val )
	{
		Engine.SetStreamOwner( val );
	}

	public override bool CanRead 
	{
		get { return InnerStream.CanRead; }
	}

	public override bool CanSeek 
	{
		get { return InnerStream.CanSeek; }
	}

	public override bool CanWrite 
	{
		get { return InnerStream.CanWrite; }
	}

	public override long Length
	{
		get { return InnerStream.Length; }
	}

	public override long Position 
	{
		get { return InnerStream.Position; }
		set { InnerStream.Position = value; }
	}

	public override long Seek( long offset, SeekOrigin origin )
	{
		return InnerStream.Seek( offset, origin );
	}

	public override void SetLength( long value )
	{
		InnerStream.SetLength( value );
	}

	public override int ReadByte()
	{
		return InnerStream.ReadByte();
	}

	public override int Read( byte[] buffer, int offset, int count )
	{
		return InnerStream.Read( buffer, offset, count );
	}

	public override void Flush()
	{
		InnerStream.Flush();
	}

	public void Complete()
	{
		// mCount leaves out bytes still pending, so an entry whose data is all written but not
		// flushed is finished here. An entry already finished is skipped, which avoids writing a
		// second padding record.
		if( roomLeft() )
		{
			FinishEntry();
		}

		writeEndBlocks();
	}

	protected override void Dispose( bool disposing )
	{
		if( !closed )
		{
			// The flag is set before Complete, so a Complete that throws is not attempted again on
			// a later Dispose.
			closed = true;
			Complete();
			Engine.Close();
		}
	}

	public int ReadCheckByte()
	{
		// Both of these methods return the engine's record size.
		return Engine.GetRecordSize();
	}

	public int ReadVerifyByte()
	{
		return Engine.GetRecordSize();
	}

	private bool roomLeft()
	{
		return mCount < ExpectedLength;
	}

	public void BeginEntry(ArchiveEntry a)
	{
		if( a == null )
		{
			throw new ArgumentNullException( ResourceStrings.byg( -1339212429 ) );
		}

		// When a.GetHeader().GetName() is longer than 100 characters, it goes ahead of the main header in
		// its own 512-byte records, after an extra header whose size field is that length plus
		// one.
		if( a.GetHeader().GetName().Length > 100 )
		{
			EntryHeaderWriter dir = new EntryHeaderWriter();
			dir.SetTypeFlag( ( byte )76 );
			// The extra header starts from its own default name with a resource suffix. It takes
			// owner ids and names from the entry.
			dir.SetName( dir.GetName() + ResourceStrings.byg( -1339212420 ) );

			dir.SetMode( 420 );
			dir.SetUserId( a.GetUserId() );
			dir.SetGroupId( a.GetGroupId() );
			dir.SetGroupName( a.GetGroupName() );
			dir.SetUserName( a.GetUserName() );
			dir.SetLinkName( string.Empty );
			dir.SetSize( ( long )( a.GetHeader().GetName().Length + 1 ) );

			dir.WriteTo( HeaderBuffer );
			Engine.WriteBlock( HeaderBuffer );

			int index = 0;
			// The name plus one byte is written in 512-byte slices, each on a cleared record: a
			// 600-character name needs 601 bytes, so two records.
			while( index < a.GetHeader().GetName().Length + 1 )
			{
				Array.Clear( HeaderBuffer, 0, HeaderBuffer.Length );
				EntryHeaderWriter.WriteText( a.GetHeader().GetName(), index, HeaderBuffer, 0, 512 );

				index += 512;
				Engine.WriteBlock( HeaderBuffer );
			}
		}

		a.WriteHeader( HeaderBuffer );
		Engine.WriteBlock( HeaderBuffer );

		mCount = 0;
		// Declared length 0 when a.IsDirectory() is true, so any non-empty Write for that entry throws.
		ExpectedLength = a.IsDirectory() ? 0 : a.GetSize();
	}

	public void FinishEntry()
	{
		if( mRecordsBytesWritten > 0 )
		{
			// The unused rest of the record is zeroed. mCount then grows by the data bytes only,
			// not by the padding.
			Array.Clear( PendingBuffer, mRecordsBytesWritten, PendingBuffer.Length - mRecordsBytesWritten );
			Engine.WriteBlock( PendingBuffer );
			mCount += mRecordsBytesWritten;
			mRecordsBytesWritten = 0;
		}

		if( mCount < ExpectedLength )
		{
			throw new InvalidStateException( String.Format( ResourceStrings.byg( -1339212144 ), mCount, ExpectedLength ) );
		}
	}

	public override void WriteByte( byte value )
	{
		Write( new byte[] { value }, 0, 1 );
	}

	public override void Write( byte[] buffer, int offset, int count )
	{
		if( buffer == null )
		{
			throw new ArgumentNullException( ResourceStrings.byg( -1339212088 ) );
		}

		if( offset < 0 )
		{
			throw new ArgumentOutOfRangeException( ResourceStrings.byg( -1339212043 ), ResourceStrings.byg( -1339212034 ) );
		}

		if( ( buffer.Length - offset ) < count )
		{
			throw new ArgumentException( ResourceStrings.byg( -1339212263 ) );
		}

		if( count < 0 )
		{
			throw new ArgumentOutOfRangeException( ResourceStrings.byg( -1339212249 ), ResourceStrings.byg( -1339212034 ) );
		}

		// Checked against bytes already counted plus bytes still pending.
		if( ( mCount + mRecordsBytesWritten + count ) > ExpectedLength )
		{
			string msg = String.Format( ResourceStrings.byg( -1339212208 ), count, ExpectedLength );
			throw new ArgumentOutOfRangeException( ResourceStrings.byg( -1339211877 ), msg );
		}

		// Boundary Case #1: There's data in the pending buffer
		if( mRecordsBytesWritten > 0 )
		{
			// Boundary Case #2: Enough to fill one record...
			if( ( mRecordsBytesWritten + count ) >= HeaderBuffer.Length )
			{
				// Fill the rest of the record and move to the first byte that won't fit:
				int Resolution = HeaderBuffer.Length - mRecordsBytesWritten;

				Array.Copy( PendingBuffer, 0, HeaderBuffer, 0, mRecordsBytesWritten );
				Array.Copy( buffer, offset, HeaderBuffer, mRecordsBytesWritten, Resolution );

				Engine.WriteBlock( HeaderBuffer );
				// The full record length is counted here, which includes the pending bytes that
				// were not counted earlier.
				mCount += HeaderBuffer.Length;

				offset += Resolution;
				count -= Resolution;

				mRecordsBytesWritten = 0;
			}
			else
			{
				// Too little to complete a record, so the bytes are only added to the pending ones
				// and count drops to zero.
				Array.Copy( buffer, offset, PendingBuffer, mRecordsBytesWritten, count );
				offset += count;
				mRecordsBytesWritten += count;
				count -= count;
			}
		}

		while( count > 0 )
		{
			if( count < HeaderBuffer.Length )
			{
				Array.Copy( buffer, offset, PendingBuffer, mRecordsBytesWritten, count );
				mRecordsBytesWritten += count;
				return;
			}

			// Whole records go to the engine straight from the caller's buffer, without a copy.
			Engine.WriteBlock( buffer, offset );

			int skipCount = HeaderBuffer.Length;

			mCount += skipCount;
			count -= skipCount;
			offset += skipCount;
		}
	}

	private void writeEndBlocks()
	{
		// Two all-zero records follow the last entry.
		Array.Clear( HeaderBuffer, 0, HeaderBuffer.Length );

		Engine.WriteBlock( HeaderBuffer );
		Engine.WriteBlock( HeaderBuffer );
	}

	//~ Fields ...............................................................

	private long mCount;
	/// <summary>
	/// Bytes waiting in PendingBuffer, from 0 to 511, not yet counted in mCount.
	/// </summary>
	private int mRecordsBytesWritten;
	private bool closed;
	protected long ExpectedLength;
	protected byte[] HeaderBuffer;
	protected byte[] PendingBuffer;
	protected EncryptionEngine Engine;
	protected Stream InnerStream;
}
