/*
 * Writes an item source to a file as a Deflate-compressed binary stream. The header holds the
 * magic number, format version, start timestamp, frequency and processor count, followed by the
 * history count and then each record serializing itself. FileMode.Create overwrites any existing
 * file. The nested usings close the writer, the deflate stream and the file in reverse order,
 * which flushes the compressed data.
 */
using System;
using System.IO;
using System.IO.Compression;

static class BinarySerializer
{
    public static uint FormatMagic = 1213354051u;
    public static int FormatVersion = 1;

    public static void SaveCompressed(this IItemSource o, string path)
    {
        // Open the file stream
        using (var fs = new FileStream(path, FileMode.Create))
        {
            // Deflate
            using (var z = new DeflateStream(fs, CompressionMode.Compress))
            {
                // Create binary writer
                using (var bw = new BinaryWriter(z))
                {
                    // Save the header
                    bw.Write(FormatMagic);
                    bw.Write(FormatVersion);
                    bw.Write(o.GetStartTimestamp());
                    bw.Write(o.GetFrequency());
                    bw.Write(o.GetProcessorCount());

                    // Save the sample records
                    bw.Write(o.GetHistory().Count);
                    foreach (var record in o.GetHistory())
                    {
                        record.Serialize(bw);
                    }
                }
            }
        }
    }
}
