using System;
using System.IO;

/// <summary>
/// Groups the 512-byte blocks of a tar archive into records of blockFactor blocks and writes
/// whole records to the output stream; the last record is zero-padded on close.
/// </summary>
internal sealed class EncryptionEngine
{
	const int BlockSize = 512;

	readonly Stream m_Output;
	readonly byte[] m_Record;
	int m_BlockIndex;
	bool m_OwnsStream = true;

	EncryptionEngine(Stream output, int blockFactor)
	{
		if (blockFactor <= 0)
			throw new ArgumentOutOfRangeException(nameof(blockFactor));
		m_Output = output;
		m_Record = new byte[blockFactor * BlockSize];
	}

	/// <summary>
	/// Creates the record writer for output.
	/// </summary>
	public static EncryptionEngine Create(Stream output, int blockFactor)
	{
		if (output == null)
			throw new ArgumentNullException(nameof(output));
		return new EncryptionEngine(output, blockFactor);
	}

	/// <summary>
	/// Whether closing also disposes the output stream (the default).
	/// </summary>
	public bool IsStreamOwner()
	{
		return m_OwnsStream;
	}

	public void SetStreamOwner(bool ownsStream)
	{
		m_OwnsStream = ownsStream;
	}

	/// <summary>
	/// Size in bytes of one record.
	/// </summary>
	public int GetRecordSize()
	{
		return m_Record.Length;
	}

	/// <summary>
	/// Writes one 512-byte block.
	/// </summary>
	public void WriteBlock(byte[] block)
	{
		if (block == null)
			throw new ArgumentNullException(nameof(block));
		if (block.Length != BlockSize)
			throw new ArgumentException("Block must be 512 bytes", nameof(block));
		WriteBlock(block, 0);
	}

	/// <summary>
	/// Writes the 512 bytes of buffer starting at offset as one block.
	/// </summary>
	public void WriteBlock(byte[] buffer, int offset)
	{
		if (buffer == null)
			throw new ArgumentNullException(nameof(buffer));
		if (offset < 0 || offset + BlockSize > buffer.Length)
			throw new ArgumentOutOfRangeException(nameof(offset));
		Buffer.BlockCopy(buffer, offset, m_Record, m_BlockIndex * BlockSize, BlockSize);
		if (++m_BlockIndex * BlockSize == m_Record.Length)
			WriteRecord();
	}

	void WriteRecord()
	{
		m_Output.Write(m_Record, 0, m_Record.Length);
		m_Output.Flush();
		m_BlockIndex = 0;
	}

	/// <summary>
	/// Pads and writes a partly filled record, then flushes or disposes the output.
	/// </summary>
	public void Close()
	{
		if (m_BlockIndex > 0)
		{
			Array.Clear(m_Record, m_BlockIndex * BlockSize, m_Record.Length - m_BlockIndex * BlockSize);
			WriteRecord();
		}
		m_Output.Flush();
		if (m_OwnsStream)
			m_Output.Dispose();
	}
}
