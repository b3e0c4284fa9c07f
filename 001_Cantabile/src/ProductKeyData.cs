/*
 * Holds a product key as two 64-bit halves plus a checksum and serializes them in a fixed 20-byte
 * layout.
 */
using System.IO;

public struct ProductKeyData
{
    public ulong LowKey;
    public ulong HighKey;
    public uint Checksum;

    public void Write(BinaryWriter writer)
    {
        writer.Write(LowKey);
        writer.Write(HighKey);
        writer.Write(Checksum);
    }

    /// <summary>
    /// Reads in the same order Write writes: LowKey, HighKey, then Checksum; a stream that ends
    /// early makes BinaryReader throw EndOfStreamException.
    /// </summary>
    public void Read(BinaryReader reader, int version)
    {
        LowKey = reader.ReadUInt64();
        HighKey = reader.ReadUInt64();
        Checksum = reader.ReadUInt32();
    }
}
