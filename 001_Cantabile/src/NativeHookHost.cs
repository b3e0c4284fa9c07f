/*
 * Wraps a native hook-host handle and keeps an observable list of hooks in step with native slots.
 * Inserting a hook at an index stores a pointer for that slot, and removing it resets the slot.
 * When built with ownsBindings, each hook is wrapped in its own HandleBinding, which this host
 * tags, enables and keeps in its container. Otherwise each hook attaches to this host directly.
 * The class also caches the native active flag once per engine clock epoch and remembers the last
 * value seen for each channel/controller pair of control-change messages.
 */
using System;
using System.Collections.Generic;

public sealed class NativeHookHost : AttachableObject, IAttachable, IHandleProvider
{
    /// <summary>
    /// Stays null unless ownsBindings is true; the container and notify handlers check for null,
    /// and only the owning-mode insert and remove handlers read it.
    /// </summary>
    Dictionary<IAttachable, HandleBinding> m_bindings;
    object m_owner;
    uint m_activeEpoch;
    bool m_active;
    bool m_enabled = true;
    ObservableList2<IAttachable> m_hooks = new ObservableList2<IAttachable>();
    /// <summary>
    /// Held locally so GetMask needs no native call; the shown code sends a mask to the native side
    /// only when SetMask runs, so the initial 65535 is not pushed at construction.
    /// </summary>
    uint m_mask = 65535;
    /// <summary>
    /// Keyed by channel &lt;&lt; 8 | controller, so channel 2, controller 7 is stored under 512 + 7
    /// = 519; a controller number above 255 would share keys with the next channel.
    /// </summary>
    Dictionary<int, int> m_controllerValues = new Dictionary<int, int>();

    public NativeHookHost(bool ownsBindings)
        : base(CoreInterop.Interop_Construct(HandleKind.HookHost, IntPtr.Zero))
    {
        if (ownsBindings)
        {
            m_bindings = new Dictionary<IAttachable, HandleBinding>();
            m_hooks.AfterInsert = OnHookInserted;
            m_hooks.AfterRemove = OnHookRemoved;
        }
        else
        {
            m_hooks.AfterInsert = (nIndex, hook) =>
            {
                SetPointer(nIndex, hook.Attach(this));
            };
            m_hooks.AfterRemove = OnHookReleased;
        }
    }

    public bool GetEnabled()
    {
        return m_enabled;
    }

    public void SetEnabled(bool enabled)
    {
        m_enabled = enabled;
    }

    protected override void OnContainerChanged()
    {
        base.OnContainerChanged();
        if (m_bindings != null)
        {
            // Existing bindings are moved to the new container, which also covers bindings created
            // while no container was set.
            foreach (var pair in m_bindings)
            {
                pair.Value.SetContainer(GetContainer());
            }
        }
    }

    protected override void OnNotify(AudioEngine engine)
    {
        if (m_bindings != null)
        {
            // Every binding is disconnected before the base class handles the notification.
            EnumerableExtensions2.ForEach(m_bindings.Values, binding => binding.Disconnect());
        }
        base.OnNotify(engine);
    }

    public ObservableList2<IAttachable> GetHooks()
    {
        return m_hooks;
    }

    IntPtr IAttachable.Attach(object owner)
    {
        m_owner = owner;
        return MakeArgument(0);
    }

    void IAttachable.Detach()
    {
        m_owner = null;
    }

    IntPtr IHandleProvider.GetNativeHandle()
    {
        return MakeArgument(1);
    }

    public bool IsActive()
    {
        // Only query the native side once per engine clock epoch
        if (m_activeEpoch != AudioEngine.ClockEpoch)
        {
            // Any non-zero result from the native query counts as active.
            m_active = MakeArgument(2) != IntPtr.Zero;
            m_activeEpoch = AudioEngine.ClockEpoch;
        }
        return m_active;
    }

    public uint GetMask()
    {
        return m_mask;
    }

    public void SetMask(uint mask)
    {
        m_mask = mask;
        MakeArgument(3, (long)mask);
    }

    public void RecordEvent(MidiMessage message)
    {
        if (message.IsControlChange())
        {
            // A later message for the same channel and controller overwrites the earlier value;
            // messages that are not control changes are ignored.
            m_controllerValues[message.GetChannel() << 8 | message.GetControlChangeChecked()] = message.GetControlChangeValue();
        }
    }

    public int GetValue(int channel, int controller)
    {
        int value;
        if (m_controllerValues.TryGetValue(channel << 8 | controller, out value))
            return value;
        // Pairs that were never recorded read as 0, the same as a recorded value of 0.
        return 0;
    }

    void OnHookInserted(int nIndex, IAttachable hook)
    {
        var binding = new HandleBinding();
        binding.Tag = this;
        // The enabled flag is copied when the binding is created, so a later SetEnabled does not
        // reach bindings that already exist.
        binding.SetEnabled(m_enabled);
        binding.SetTarget(hook);
        m_bindings.Add(hook, binding);
        // Without a container, the binding gets one later through OnContainerChanged, but its
        // label is set only here.
        if (GetContainer() != null)
        {
            binding.SetContainer(GetContainer());
            binding.SetLabel(GetLabel());
        }
        SetPointer(nIndex, ((IAttachable)binding).Attach(this));
    }

    void OnHookRemoved(int nIndex, IAttachable hook)
    {
        // The dictionary indexer throws KeyNotFoundException for a hook that was never bound.
        var binding = m_bindings[hook];
        binding.SetTarget(null);
        m_bindings.Remove(hook);
        binding.SetContainer(null);
        binding.Tag = null;
        ((IAttachable)binding).Detach();
        // The slot is reset only after the binding has been fully detached.
        ResetOption(nIndex);
    }

    void OnHookReleased(int nIndex, IAttachable hook)
    {
        hook.Detach();
        ResetOption(nIndex);
    }
}
