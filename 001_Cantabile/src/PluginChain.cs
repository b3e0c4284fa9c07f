/*
 * Wraps a native plugin chain that is tied to one audio engine at a time, and keeps a list of
 * child objects that follow the chain's engine. Every state change is mirrored to the native side
 * through numbered MakeArgument slots. Attaching is immediate, but detaching is requested and
 * finished later through a callback. The profiler registration made at construction is undone when
 * the native object is released.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// A native chain of plugins that can be attached to an audio engine
/// </summary>
public sealed class PluginChain : NativeObject
{
    private AudioEngine _engine;
    private Action _detachCallback;
    private List<AttachableObject> _children = new List<AttachableObject>();

    public PluginChain(SamplingProfiler.INamedTarget target)
        : base(CoreInterop.Interop_Construct(HandleKind.PluginChain, IntPtr.Zero))
    {
        SamplingProfiler.RegisterTarget(GetHandle(), target);
    }

    protected override void ReleaseNative()
    {
        SamplingProfiler.UnregisterTarget(GetHandle());
        base.ReleaseNative();
    }

    public override void Dispose()
    {
        // Children lose their container link before the native object is disposed.
        _children.ForEach(child => child.SetContainer(null));
        _children.Clear();
        base.Dispose();
    }

    /// <summary>
    /// Attaching twice throws. Children are notified of the engine before the chain records it and
    /// before the native side is told.
    /// </summary>
    public void Attach(AudioEngine engine)
    {
        if (_engine != null)
            throw new InvalidOperationException(StringTable2.Get(-1952076475));

        AttachChildren(engine);
        _engine = engine;
        MakeArgument(0, engine.GetHandle());
    }

    /// <summary>
    /// Does nothing when not attached or when a detach is already pending. The callback field both
    /// marks the pending state and holds the delegate passed to the native side.
    /// </summary>
    public void ScheduleDetach()
    {
        if (_engine == null || _detachCallback != null)
            return;

        _detachCallback = OnDetachComplete;
        MakeArgument(1, _detachCallback);
    }

    public bool IsAttached()
    {
        return _engine != null;
    }

    public AudioEngine GetAttached()
    {
        return _engine;
    }

    protected void AttachChildren(AudioEngine engine)
    {
        // Notifies children from last to first.
        for (int i = _children.Count - 1; i >= 0; i--)
        {
            _children[i].Notify(engine);
        }
    }

    protected void OnDetached(AudioEngine engine)
    {
    }

    /// <summary>
    /// A child added to an attached chain is notified of the engine at once.
    /// </summary>
    internal void AddChild(AttachableObject child)
    {
        _children.Add(child);
        if (_engine != null)
            child.Notify(_engine);
        MakeArgument(2, child.GetHandle());
    }

    internal void RemoveChild(AttachableObject child)
    {
        _children.Remove(child);
        MakeArgument(3, child.GetHandle());
    }

    /// <summary>
    /// The engine is cleared before OnDetached runs. The callback is cleared last, so another
    /// detach can only be scheduled once this one has finished.
    /// </summary>
    private void OnDetachComplete()
    {
        var engine = _engine;
        _engine = null;
        OnDetached(engine);
        _detachCallback = null;
    }
}
