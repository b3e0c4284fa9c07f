using System;
using System.IO;
using System.IO.Compression;

/// <summary>
/// Read-only stream that decompresses gzip data (as written by GzipCompressStream) from an
/// underlying stream; header and CRC checks are done by System.IO.Compression.
/// </summary>
internal sealed class InflateStream : Stream
{
	readonly Stream m_Input;
	readonly GZipStream m_Inflater;
	bool m_OwnsStream = true;

	public InflateStream(Stream input)
	{
		if (input == null)
			throw new ArgumentNullException(nameof(input));
		m_Input = input;
		m_Inflater = new GZipStream(input, CompressionMode.Decompress, true);
	}

	/// <summary>
	/// Whether disposing this stream also disposes the underlying one (the default).
	/// </summary>
	public void SetStreamOwner(bool ownsStream)
	{
		m_OwnsStream = ownsStream;
	}

	public override bool CanRead { get { return true; } }
	public override bool CanSeek { get { return false; } }
	public override bool CanWrite { get { return false; } }
	public override long Length { get { throw new NotSupportedException(); } }

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		try
		{
			return m_Inflater.Read(buffer, offset, count);
		}
		catch (InvalidDataException x)
		{
			throw new CorruptDataException(x.Message, x);
		}
	}

	public override void Flush() { }
	public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
	public override void SetLength(long value) { throw new NotSupportedException(); }
	public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			m_Inflater.Dispose();
			if (m_OwnsStream)
				m_Input.Dispose();
		}
		base.Dispose(disposing);
	}
}
