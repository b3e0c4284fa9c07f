/// <summary>
/// Mutable pair of long start and end offsets, set and read without any checks.
/// </summary>
sealed class OffsetPair
{
    long start;
    long end;

    public long GetStart()
    {
        return this.start;
    }
    public void SetStart(long v)
    {
        this.start = v;
    }
    public long GetEnd()
    {
        return this.end;
    }
    public void SetEnd(long v)
    {
        this.end = v;
    }
}
