/// <summary>
/// Message data of the remote-control server, written as a JSON object:
/// the expanded text of a pattern and the id of its watch (0 when not watched).
/// </summary>
internal sealed class PatternMatch<T0, T1, T2>
{
    public PatternMatch(T0 text, T1 dynamic, T2 patternId)
    {
        Text = text;
        Dynamic = dynamic;
        PatternId = patternId;
    }

    public T0 Text { get; }
    public T1 Dynamic { get; }
    public T2 PatternId { get; }
}
