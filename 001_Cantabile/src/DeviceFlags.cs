using System;

/// <summary>
/// Capabilities an audio driver reports when it is opened.
/// </summary>
[Flags]
public enum DeviceFlags
{
    None = 0,
    ControlPanel = 1,
    Reset = 2,
}
