internal sealed class StateLocator
{
    public TextCursor Track;

    public int Slot;

    public TokenKind Region;

    public StateLocator()
    {
    }

    public override string ToString()
    {
        int column;
        // Line and column come back zero-based and are shown one-based.
        int line = this.Track.GetLineColumn(this.Slot, out column);
        return string.Format("param '{0}', layer {1}, pad {2}", this.Track.GetLabel(), line + 1, column + 1);
    }
}
