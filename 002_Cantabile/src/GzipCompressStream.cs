/*
 * Produces gzip-format output by wrapping a deflate stream. The header is written lazily on the
 * first Write or Finish, each written buffer updates a running CRC before being compressed, and
 * Finish appends the trailer once. A private state field moves through Init, Writing, Flushed and
 * Disposed in that order, and a Write after Finish throws.
 */
using System;

internal sealed class GzipCompressStream : DeflateOutputStream
{
    private GzipCompressStream.StreamState m_State;

    public GzipCompressStream(System.IO.Stream stream) : this(stream, 4096)
    {
    }

    protected readonly Crc32 Crc = new Crc32();

    public GzipCompressStream(System.IO.Stream stream, int flushBufferSize) : base(stream, new ZLibStreamEx(-1, true), flushBufferSize)
    {
    }

    /// <summary>
    /// Accepts only 0 to 9 and forwards the level to the underlying compressor.
    /// </summary>
    public void SetCompressionLevel(int level)
    {
        if (level < 0 || level > 9)
        {
            throw new ArgumentOutOfRangeException("level", "must be between 0 and 9");
        }
        this.m_ZlibStream.SetCompressionLevel(level);
    }

    public int GetCompressionLevel()
    {
        return this.m_ZlibStream.GetCompressionLevel();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (this.m_State == GzipCompressStream.StreamState.Init)
        {
            this.Init();
        }
        if (this.m_State != GzipCompressStream.StreamState.Writing)
        {
            throw new InvalidOperationException("Unexpected Write");
        }
        this.Crc.Update(new ArraySegment<byte>(buffer, offset, count));
        base.Write(buffer, offset, count);
    }

    /// <summary>
    /// Finish runs even for a stream that received no data, so the output is always a complete gzip
    /// member. The wrapped stream is disposed at most once, and only when ShouldDisposeStream
    /// allows it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        try
        {
            this.Finish();
        }
        finally
        {
            if (this.m_State != GzipCompressStream.StreamState.Disposed)
            {
                this.m_State = GzipCompressStream.StreamState.Disposed;
                if (this.ShouldDisposeStream())
                {
                    this.m_stream.Dispose();
                }
            }
        }
    }

    public override void Finish()
    {
        if (this.m_State == GzipCompressStream.StreamState.Init)
        {
            this.Init();
        }
        if (this.m_State == GzipCompressStream.StreamState.Writing)
        {
            this.m_State = GzipCompressStream.StreamState.Flushed;
            base.Finish();
            // Both values keep only their low 32 bits and are written little-endian, CRC first;
            // e.g. 70000 input bytes give the length bytes 0x70, 0x11, 0x01, 0x00.
            uint num = (uint)(this.m_ZlibStream.GetTotalIn() & 4294967295L);
            uint num2 = (uint)(this.Crc.GetValue() & 4294967295L);
            byte[] array = new byte[]
            {
                (byte)num2,
                (byte)(num2 >> 8),
                (byte)(num2 >> 16),
                (byte)(num2 >> 24),
                (byte)num,
                (byte)(num >> 8),
                (byte)(num >> 16),
                (byte)(num >> 24)
            };
            this.m_stream.Write(array, 0, array.Length);
        }
    }

    private void Init()
    {
        int num;
        if (this.m_State == GzipCompressStream.StreamState.Init)
        {
            this.m_State = GzipCompressStream.StreamState.Writing;
            // Seconds since 1970 by the local clock, stored little-endian in bytes four to seven
            // of the header.
            num = (int)((DateTime.Now.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000L);
            byte[] array = new byte[]
            {
                31,
                139,
                8,
                0,
                (byte)num,
                (byte)(num >> 8),
                (byte)(num >> 16),
                (byte)(num >> 24),
                0,
                255
            };
            this.m_stream.Write(array, 0, array.Length);
        }
    }

    private enum StreamState
    {
        Init,
        Writing,
        Flushed,
        Disposed
    }
}
