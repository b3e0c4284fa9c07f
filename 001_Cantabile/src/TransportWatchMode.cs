/// <summary>
/// How a transport position watch fires (native argument 3 of the watch).
/// </summary>
public enum TransportWatchMode
{
    Reached,
    Passed,
    After,
    Within,
    Looped,
}
