/// <summary>
/// Returns 0 for null; otherwise starts from 2166136261 and, per UTF-16 char, XORs then multiplies
/// by 16777619 with uint wraparound.
/// </summary>
internal sealed class Fnv1aHasher
{
    internal static uint ComputeFnvHash(string tags)
    {
        uint hash = 0;
        if (tags != null)
        {
            // FNV hash
            hash = 2166136261;
            for (int i = 0; i < tags.Length; i++)
            {
                hash = ((uint)tags[i] ^ hash) * 16777619;
            }
        }
        return hash;
    }
}
