/// <summary>
/// What the sampling profiler records; stored as an int in the engine settings.
/// </summary>
public enum ProfilerLevel
{
    Off,
    OnUIThread,
    IncludeLayout,
    AllThreads,
}
