using System;

/// <summary>
/// Calls made on the interfaces of Interfaces.cs that the interfaces themselves do not declare.
/// </summary>
internal static class InterfaceExtensions
{
	/// <summary>
	/// Takes the checksum a checksumming byte writer has gathered and restarts it, so one call
	/// both reads a block's CRC and prepares for the next block.
	/// </summary>
	public static uint TakeChecksum(this IByteWriter writer)
	{
		var crc = writer as ModelBitDecoder;
		if (crc == null)
			throw new NotSupportedException();
		return crc.TakeValue();
	}

	/// <summary>
	/// The chunk type a record is stored under.
	/// </summary>
	public static short GetRecordType(this IByteSink sink)
	{
		var record = sink as RecordPacket;
		if (record == null)
			throw new NotSupportedException();
		return record.GetRecordId();
	}

	/// <summary>
	/// The payload a record stores as its chunk.
	/// </summary>
	public static byte[] ToBytes(this IByteSink sink)
	{
		var record = sink as RecordPacket;
		if (record == null)
			throw new NotSupportedException();
		return record.GetPayload() ?? new byte[0];
	}
}
