using System;

/// <summary>
/// Resolution and graph-walk flags of a route (Connection.Flags).
/// </summary>
[Flags]
public enum NodeFlags
{
    None = 0,
    Disabled = 1,
    SourceMissing = 2,
    SourcePortMissing = 4,
    SourceUnavailable = 8,
    TargetMissing = 16,
    TargetPortMissing = 32,
    TargetUnavailable = 64,
    Cyclic = 128,
    Feedback = 256,
    Visiting = 512,
    Visited = 1024,
}
