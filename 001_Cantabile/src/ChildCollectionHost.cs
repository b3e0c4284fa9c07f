/*
 * Wraps a native controller-host object, built through CoreInterop with
 * HandleKind.MidiControllerHost, and keeps an observable list of MidiControllerHook rulesets.
 * Insert and remove callbacks in that list tie each ruleset to this host and pass its handle on.
 * The host can take a remote trigger source through SetAttached and a managed change handler
 * through SetChangeHandler. It is itself attachable, handing out the handle from MakeArgument(3)
 * to its owner.
 */
using System;

public sealed class ChildCollectionHost : AttachableObject, IAttachable
{
    /// <summary>
    /// Returns the live list, so callers that insert or remove through it go through the two
    /// callbacks set up in the constructor.
    /// </summary>
    public ObservableList2<MidiControllerHook> GetItems() => _rulesets;
    public ChildCollectionHost() : base(CoreInterop.Interop_Construct(HandleKind.MidiControllerHost, IntPtr.Zero))
    {
        // Hooked in the constructor so that every ruleset added or removed later is linked to, or
        // unlinked from, this host.
        _rulesets.AfterInsert = OnRulesetInserted;
        _rulesets.AfterRemove = OnRulesetRemoved;
    }

    private ObservableList2<MidiControllerHook> _rulesets = new ObservableList2<MidiControllerHook>();
    private IAttachable _source;
    private Action<MidiControllerEventInfo> _action;
    /// <summary>
    /// Kept in a field so the delegate passed on with slot 1 stays reachable for as long as a
    /// handler is set.
    /// </summary>
    private ControllerHandlerDelegate _action_delegate;
    private object _owner;

    /// <summary>
    /// Invoked through _action_delegate; a null _action is skipped rather than called.
    /// </summary>
    private void OnControllerEvent(MidiControllerEventInfo args)
    {
        if (_action != null)
            _action(args);
    }

    // The source of remote triggers (or null for none)
    public IAttachable GetAttached() => _source;
    public void SetAttached(IAttachable source)
    {
        // The previous source is detached before it is replaced; passing the same source again
        // detaches it and then attaches it again.
        if (_source != null)
            _source.Detach();

        _source = source;
        MakeArgument(2, _source == null ? IntPtr.Zero : _source.Attach(this));
    }

    // The action to perform when the trigger fires (or null for none)
    public Action<MidiControllerEventInfo> GetChangeHandler() => _action;

    public void SetChangeHandler(Action<MidiControllerEventInfo> action)
    {
        _action = action;
        // A null action clears both fields and passes a null delegate, so no callback remains
        // registered.
        _action_delegate = _action == null ? null : new ControllerHandlerDelegate(OnControllerEvent);
        MakeArgument(1, (Delegate)_action_delegate);
    }

    public void Activate()
    {
        MakeArgument(4);
    }

    public void Deactivate()
    {
        MakeArgument(5);
    }

    IntPtr IAttachable.Attach(object owner)
    {
        _owner = owner;
        return MakeArgument(3);
    }
    void IAttachable.Detach()
    {
        _owner = null;
    }

    // Track ruleset changes
    private void OnRulesetInserted(int idx, MidiControllerHook ruleset)
    {
        // The host target is set before the handle is placed at the ruleset's index.
        ruleset.SetHostTarget(this);
        SetPointer(idx, ruleset.GetHandle());
    }
    private void OnRulesetRemoved(int idx, MidiControllerHook ruleset)
    {
        // Removal mirrors insertion: the handle goes to slot 6 first, then the host target is
        // cleared.
        MakeArgument(6, ruleset.GetHandle());
        ruleset.SetHostTarget(null);
    }

}
