/*
 * Holds cache counters, derives hit and miss percentages from them, takes the per-field difference
 * of two snapshots, and stores them as five consecutive unsigned 64-bit values in a binary stream.
 */
using System.IO;

public struct CacheStats
{
    // Stats
    public ulong removals;
    public ulong misses;
    public ulong requests;
    public ulong hits;
    public ulong secondaryHits;

    public double GetHitPercent()
    {
        // Both ratios share the denominator requests plus misses; e.g. hits 30, secondaryHits 10,
        // requests 80 and misses 20 give 40 * 100 / 100 = 40.
        return (hits + secondaryHits) * 100d / (requests + misses);
    }

    public double GetMissPercent()
    {
        return (misses + requests - removals) * 100d / (requests + misses);
    }

    public static CacheStats Subtract(CacheStats from, CacheStats to)
    {
        return new CacheStats()
        {
            hits = to.hits - from.hits,
            secondaryHits = to.secondaryHits - from.secondaryHits,
            removals = to.removals - from.removals,
            misses = to.misses - from.misses,
            requests = to.requests - from.requests,
        };
    }

    public void Write(BinaryWriter writer)
    {
        writer.Write(removals);
        writer.Write(misses);
        writer.Write(requests);
        writer.Write(hits);
        writer.Write(secondaryHits);
    }

    public void Read(BinaryReader reader, int version)
    {
        // Fields are read in the same order Write emits them, so the two methods must change
        // together.
        removals = reader.ReadUInt64();
        misses = reader.ReadUInt64();
        requests = reader.ReadUInt64();
        hits = reader.ReadUInt64();
        secondaryHits = reader.ReadUInt64();
    }
}
