using System;

/// <summary>
/// A sample source that can be frozen to show a fixed copy while new samples are held back
/// (SnapshotProxy). The state listeners hear of each freeze and unfreeze.
/// </summary>
internal interface azc
{
    void Freeze();
    void Unfreeze();
    bool IsFrozen();
    void AddStateListener(Action handler);
    void RemoveStateListener(Action handler);
}
