/*
 * Compresses and decompresses whole byte arrays in memory with raw deflate, so Decompress accepts
 * exactly what Compress produces.
 */
using System.IO;
using System.IO.Compression;

internal static class DeflateHelper
{
    // Compress a block of bytes
    public static byte[] Compress(byte[] data)
    {
        var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionMode.Compress))
        {
            deflate.Write(data, 0, data.Length);
            deflate.Flush();
        }
        // ToArray runs after the deflate stream is disposed, which writes the remaining compressed
        // data into output; MemoryStream.ToArray still works on a closed stream.
        return output.ToArray();
    }

    // Decompress a block of bytes
    public static byte[] Decompress(byte[] data)
    {
        using (var input = new MemoryStream(data))
        using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            deflate.CopyTo(output);
            return output.ToArray();
        }
    }
}
