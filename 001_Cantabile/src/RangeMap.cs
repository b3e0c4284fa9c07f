/// <summary>
/// Maps integer positions to label sources by inclusive ranges, and mirrors each change to a native
/// object created in the constructor by passing numbered arguments through MakeArgument. AddRange
/// first drops any earlier ranges for the same source, so each source holds at most one range.
/// Lookups scan the ranges in the order they were added, so where ranges overlap, the earliest one
/// wins.
/// </summary>
internal sealed class RangeMap : AttachableObject, ILabelSource {
    private System.Collections.Generic.List<RangeMap.SourceRange> _ranges = new System.Collections.Generic.List<RangeMap.SourceRange>();
    public RangeMap() : base(CoreInterop.Interop_Construct(HandleKind.RangeMap, System.IntPtr.Zero)) {
    }
    nint ILabelSource.GetNativeHandle() {
        return MakeArgument(0);
    }
    public void AddRange(ILabelSource source, int first, int last) {
        RemoveSource(source);
        // Bounds are normalized so they may come in either order; for example, AddRange(s, 9, 3)
        // stores Start 3 and End 9.
        RangeMap.SourceRange range = new RangeMap.SourceRange(){Source = source, Start = System.Math.Min(first, last), End = System.Math.Max(first, last)};
        _ranges.Add(range);
        MakeArgument(1, range.Start);
        MakeArgument(2, range.End);
        MakeArgument(3, source.GetNativeHandle());
    }
    public void RemoveSource(ILabelSource source) {
        MakeArgument(4, source.GetNativeHandle());
        // Matches by reference identity, not by Equals.
        _ranges.RemoveAll(range => (object)range.Source == (object)source);
    }
    private ILabelSource FindSource(int position) {
        for (int i = 0; i < _ranges.Count; i++) {
            RangeMap.SourceRange range = _ranges[i];
            // Both ends are inclusive: a range of 3..9 covers positions 3 and 9.
            if (position >= range.Start && position <= range.End) {
                return range.Source;
            }
        }
        return null;
    }
    public string GetText(int position) {
        ILabelSource source = FindSource(position);
        if (source != null) {
            return source.GetText(position);
        }
        // Returns null when no range covers the position.
        return null;
    }
    public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<int, string>> EnumerateEntries() {
        // Concatenates every entry of each source in range order, and does not limit them to that
        // range's Start..End.
        return System.Linq.Enumerable.SelectMany(_ranges, range => range.Source.EnumerateEntries());
    }
    private sealed class SourceRange {
        public ILabelSource Source;
        public int Start;
        public int End;
        public SourceRange() {
        }
    }
}
