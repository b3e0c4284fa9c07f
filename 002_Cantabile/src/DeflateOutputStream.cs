using System;
using System.IO;

/// <summary>
/// Write-only stream that deflates what is written into an underlying stream. Finish ends the
/// compressed data without closing the underlying stream; Dispose finishes and, when the stream is
/// owned (the default), disposes it.
/// </summary>
internal class DeflateOutputStream : Stream
{
	protected readonly ZLibStreamEx m_ZlibStream;
	protected readonly Stream m_stream;
	readonly int m_BufferSize;
	Stream m_Compressor;
	BufferedStream m_Output;
	bool m_Finished;
	bool m_OwnsStream = true;

	public DeflateOutputStream(Stream stream, ZLibStreamEx deflater, int bufferSize)
	{
		if (stream == null)
			throw new ArgumentNullException(nameof(stream));
		if (deflater == null)
			throw new ArgumentNullException(nameof(deflater));
		if (bufferSize <= 0)
			throw new ArgumentOutOfRangeException(nameof(bufferSize));
		m_stream = stream;
		m_ZlibStream = deflater;
		m_BufferSize = bufferSize;
	}

	/// <summary>
	/// Whether disposing this stream also disposes the underlying one.
	/// </summary>
	public void SetStreamOwner(bool ownsStream)
	{
		m_OwnsStream = ownsStream;
	}

	protected bool ShouldDisposeStream()
	{
		return m_OwnsStream;
	}

	public override bool CanRead { get { return false; } }
	public override bool CanSeek { get { return false; } }
	public override bool CanWrite { get { return !m_Finished; } }
	public override long Length { get { return m_stream.Length; } }

	public override long Position
	{
		get { return m_stream.Position; }
		set { throw new NotSupportedException(); }
	}

	public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
	public override void SetLength(long value) { throw new NotSupportedException(); }
	public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (m_Finished)
			throw new InvalidOperationException("Write after Finish");
		if (count == 0)
			return;
		if (m_Compressor == null)
		{
			m_Output = new BufferedStream(m_stream, m_BufferSize);
			m_Compressor = m_ZlibStream.CreateCompressor(m_Output);
		}
		m_Compressor.Write(buffer, offset, count);
		m_ZlibStream.AddInput(count);
	}

	public override void Flush()
	{
		if (m_Compressor != null && !m_Finished)
		{
			m_Compressor.Flush();
			m_Output.Flush();
		}
		m_stream.Flush();
	}

	/// <summary>
	/// Writes the last compressed block. Later writes throw; calling it again does nothing.
	/// </summary>
	public virtual void Finish()
	{
		if (m_Finished)
			return;
		m_Finished = true;
		if (m_Compressor != null)
		{
			m_Compressor.Dispose();
			// The buffer is flushed, not disposed, so the underlying stream stays open.
			m_Output.Flush();
		}
		else
		{
			// System.IO.Compression writes nothing for no input, which is not valid deflate data.
			byte[] empty = m_ZlibStream.GetEmptyStream();
			m_stream.Write(empty, 0, empty.Length);
		}
		m_stream.Flush();
	}

	protected override void Dispose(bool disposing)
	{
		try
		{
			if (disposing)
				Finish();
		}
		finally
		{
			if (disposing && m_OwnsStream)
				m_stream.Dispose();
			base.Dispose(disposing);
		}
	}
}
