using System.Text;

/// <summary>
/// Builds SHA-1 digests of UTF-8 text; the hex form is 40 lowercase characters for the 20-byte
/// digest.
/// </summary>
static class Sha1Hasher
{
    // Get SHA1 of specified string
    public static byte[] ComputeSha1(string s)
    {
        // The SHA1 instance is created on each call and is never disposed here.
        var sha1 = System.Security.Cryptography.SHA1.Create();
        return sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
    }

    // Get SHA1 of specified string as a hex string
    public static string ComputeSha1Hex(string s)
    {
        var sb = new StringBuilder();
        foreach (var b in ComputeSha1(s))
        {
            // Two lowercase hex digits per byte, padded with zero, so byte 10 gives "0a".
            sb.Append(b.ToString("x02"));
        }

        return sb.ToString();
    }
}
