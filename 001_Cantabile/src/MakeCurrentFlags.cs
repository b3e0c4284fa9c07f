using System;

/// <summary>
/// How RackDocument.ChangeState applies a state. The named combinations are the ones used for
/// user, load and embedded-rack state changes.
/// </summary>
[Flags]
public enum MakeCurrentFlags
{
    None = 0,
    SaveCurrentState = 1,
    NotifyHost = 2,
    SkipIfUnchanged = 4,
    ForceReset = 8,
    UseRestoredValues = 16,

    // Embedded racks: the reset and restored-values flags under the names their callers use
    ResetUnspecifiedControllers = ForceReset,
    WaitForAudioThread = UseRestoredValues,

    Defaults = SaveCurrentState | NotifyHost | SkipIfUnchanged,
    UserInterface = SaveCurrentState | NotifyHost | SkipIfUnchanged,
    Reopen = SaveCurrentState | NotifyHost | SkipIfUnchanged,
    Load = NotifyHost | SkipIfUnchanged,
}
