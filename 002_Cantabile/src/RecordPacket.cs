/*
 * Holds a short record id and a byte payload filled through the IByteSink Write call.
 */
using System;

sealed class RecordPacket : IByteSink
{
    public RecordPacket(short recordId)
    {
        this.recordId = recordId;
    }

    public short GetRecordId()
    {
        return this.recordId;
    }

    public void SetRecordId(short value)
    {
        this.recordId = value;
    }

    /// <summary>
    /// Each call replaces the payload with a new array of count bytes copied from index.
    /// </summary>
    public void Write(byte[] data, int index, int count)
    {
        if (data == null)
        {
            throw new ArgumentNullException(ResourceStrings.byg(-1339214030));
        }
        this.payload = new byte[count];
        Array.Copy(data, index, this.payload, 0, count);
    }

    public byte[] GetPayload()
    {
        return this.payload;
    }

    /// <summary>
    /// GetPayload and GetPayloadBuffer return the same stored array, not a copy.
    /// </summary>
    public byte[] GetPayloadBuffer()
    {
        return this.payload;
    }

    public void SetPayloadBuffer(byte[] value)
    {
        this.payload = value;
    }

    short recordId;
    byte[] payload;
}
