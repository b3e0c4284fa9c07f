/// <summary>
/// How far one keyboard step moves the timeline position.
/// </summary>
public enum SeekStep
{
    Small,
    Medium,
    Large,
    End,
}
