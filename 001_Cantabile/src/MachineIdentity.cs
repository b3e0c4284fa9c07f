/*
 * Derives two identifiers from the platform's unique machine identifier and caches each in a
 * static field after it is first computed.
 */
using System.Text;
using GuiKit;

public sealed class MachineIdentity
{
    static string s_hash;
    static string s_basicHash;

    public static string GetMachineId()
    {
        if (s_hash == null)
        {
            // The first call hashes the identifier with Sha1Hasher.ComputeSha1Hex; later calls
            // return the cached string.
            s_hash = Sha1Hasher.ComputeSha1Hex(SystemMetrics.UniqueMachineIdentifier);
        }

        return s_hash;
    }

    public static string GetMachineCode()
    {
        if (s_basicHash == null)
        {
            uint hash = Crc32Hash.Compute(Encoding.UTF8.GetBytes(SystemMetrics.UniqueMachineIdentifier));
            // The checksum is the sum of the four CRC bytes, kept to its low byte. A CRC of
            // 0x01020304 sums to 10 and yields "16909060010": the CRC in decimal, padded to at
            // least eight digits, followed by the checksum as three digits.
            int cs = ((int)((hash >> 0) & 0xFF) + (int)((hash >> 8) & 0xFF) + (int)((hash >> 16) & 0xFF) + (int)((hash >> 24) & 0xFF));
            s_basicHash = hash.ToString("00000000") + (cs & 0xFF).ToString("000");
        }

        return s_basicHash;
    }
}
