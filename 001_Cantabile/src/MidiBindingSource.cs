/*
 * Represents one MIDI input or output port as a binding source built from linked objects. The
 * router targets the filter chain, the chain holds the MIDI filter, the filter's parent is the
 * binding, and the binding targets the root port. AttachTo puts each piece in the rack's input or
 * output slot chain, labelled with the port name, and Detach takes them out; the two calls pair up
 * while IsInput stays the same. Only inputs hook the child port under the root port. Members this
 * source does not support throw NotSupportedException.
 */
using System;
using System.Collections.Generic;

public sealed class MidiBindingSource : ChannelDescriptor, ChannelBase, IBindingSource, IChainHolder, BindingSource
{
    private NativeHookHost childPort;
    private NativeHookHost rootPort;
    private ConnectionNode router;
    private ChildCollectionHost filterChain;
    private AudioWire binding;
    [Configurable("midiFilter", IsRequired = true)]
    private ChannelGroup midiFilter;
    private bool enabled;
    private ushort midiBitBucket;

    public MidiBindingSource()
    {
        // The child port starts disabled and is linked in, under the root port, only when AttachTo
        // runs for an input.
        var childHooks = new NativeHookHost(true);
        childHooks.SetEnabled(false);
        childPort = childHooks;
        rootPort = new NativeHookHost(true);
        router = new ConnectionNode();
        filterChain = new ChildCollectionHost();
        binding = new AudioWire();
        midiFilter = new ChannelGroup();
        enabled = true;
        // These four calls build the chain described above; AttachTo and Detach assume every piece
        // already exists.
        binding.SetTarget(rootPort);
        midiFilter.SetParent(binding);
        filterChain.SetAttached(midiFilter);
        router.SetTarget(filterChain);
    }

    bool ChannelBase.IsDeviceRackType()
    {
        return IsInput;
    }

    public ChildCollectionHost GetFilterChain()
    {
        return filterChain;
    }

    public NativeHookHost GetRootPort()
    {
        return rootPort;
    }

    public NativeHookHost GetChildPort()
    {
        return childPort;
    }

    public ConnectionNode GetRouter()
    {
        return router;
    }

    public AudioWire GetBinding()
    {
        return binding;
    }

    internal void AttachTo(Rack rack)
    {
        // IsInput picks the slot chain, so it must be set before attaching.
        PluginChain chain = IsInput ? rack.GetInputSlots() : rack.GetOutputSlots();
        router.SetContainer(chain);
        router.SetLabel(Name);
        filterChain.SetContainer(chain);
        filterChain.SetLabel(Name);
        midiFilter.SetContainer(chain);
        midiFilter.SetLabel(Name);
        binding.SetContainer(chain);
        binding.SetLabel(Name);
        rootPort.SetContainer(chain);
        rootPort.SetLabel(Name);

        if (IsInput)
        {
            // The child port becomes a hook of the root port and is labelled Name + ".Channel",
            // e.g. "Keys.Channel" for a port named Keys.
            rootPort.GetHooks().Add(childPort);
            childPort.SetContainer(chain);
            childPort.SetLabel(Name + ".Channel");
        }
    }

    internal void Detach()
    {
        // Undoes AttachTo: the child hook is removed only for inputs, matching where it was added,
        // and the labels are left as they were.
        if (IsInput)
        {
            childPort.SetContainer(null);
            rootPort.GetHooks().Remove(childPort);
        }

        filterChain.SetContainer(null);
        midiFilter.SetContainer(null);
        rootPort.SetContainer(null);
        router.SetContainer(null);
        binding.SetContainer(null);
    }

    public bool IsRouted()
    {
        // True only while the router reports itself active.
        return router != null && router.IsActive();
    }

    #region ChannelBase Members

    bool ChannelBase.Enabled
    {
        get
        {
            return enabled;
        }
        set
        {
            enabled = value;
        }
    }

    bool ChannelBase.Default
    {
        get
        {
            throw new NotSupportedException();
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    string ChannelBase.Name
    {
        get
        {
            return this.Name;
        }
        set
        {
            this.Name = value;
        }
    }

    /// <summary>
    /// The mask is stored and returned as given, with no checking, and starts at 0.
    /// </summary>
    ushort ChannelBase.GetChannelMask()
    {
        return midiBitBucket;
    }

    void ChannelBase.SetChannelMask(ushort value)
    {
        midiBitBucket = value;
    }

    List<string> ChannelBase.ReadMidiDevices(object bp)
    {
        throw new NotSupportedException();
    }

    void ChannelBase.WriteMidiDevices(object bp, List<string> parameters)
    {
        throw new NotSupportedException();
    }

    string ChannelBase.Aliases
    {
        get
        {
            return this.Aliases;
        }
        set
        {
            this.Aliases = value;
        }
    }

    ChannelGroup ChannelBase.GetMidiFilter()
    {
        return this.midiFilter;
    }

    #endregion

    #region IBindingSource Members

    /// <summary>
    /// Stored names are not localized and carry the direction, e.g. "Output: Synth".
    /// </summary>
    string IBindingSource.GetStoredName()
    {
        if (IsInput)
            return "Input: " + this.Name;
        else
            return "Output: " + this.Name;
    }

    /// <summary>
    /// Forwards to the explicit BindingSource member, which is reachable only through a cast, so
    /// both interfaces share one display name.
    /// </summary>
    string IBindingSource.GetBindingDisplayName()
    {
        return ((BindingSource)this).GetBindingDisplayName();
    }

    IEnumerable<string> IBindingSource.GetBindingAliases()
    {
        return SplitAliases();
    }

    bool IBindingSource.__n7b1c92a38126d36a3ff79155()
    {
        return IsInput;
    }

    bool IBindingSource.CanBindAsTarget()
    {
        return false;
    }

    /// <summary>
    /// With zero index levels the index-level members below throw if called, and
    /// ResolveBindingPoints ignores its indices and returns this object.
    /// </summary>
    int IBindingSource.GetIndexLevelCount()
    {
        return 0;
    }

    string IBindingSource.GetIndexLevelName(int index)
    {
        throw new NotSupportedException();
    }

    IEnumerable<int> IBindingSource.GetIndexLevelValues(int index)
    {
        throw new NotSupportedException();
    }

    string IBindingSource.GetIndexValueText(int index, int chained)
    {
        throw new NotSupportedException();
    }

    BindingSource IBindingSource.ResolveBindingPoints(int[] chained)
    {
        return this;
    }

    #endregion

    #region BindingSource Members

    IBindingSource BindingSource.GetResolvedFrom()
    {
        return this;
    }

    #endregion

    #region IChainHolder Members

    /// <summary>
    /// The chain holder's child host is the same filter chain that GetFilterChain returns.
    /// </summary>
    ChildCollectionHost IChainHolder.GetChildHost()
    {
        return filterChain;
    }

    #endregion

    #region BindingSource Members

    /// <summary>
    /// Puts the localized "Input: " in front of Name.
    /// </summary>
    string BindingSource.GetBindingDisplayName()
    {
        return Localizer.Localize("Input: ") + Name;
    }

    string BindingSource.GetPickerDescription(bool plural)
    {
        return Localizer.Localize("Input");
    }

    /// <summary>
    /// Yields nothing unless includeNone is true. It then yields 17 points: Enabled with id -1,
    /// plus ids 0-15 named MidiNote1 to MidiNote16.
    /// </summary>
    IEnumerable<BindingPoint> BindingSource.ListBindingPoints(bool includeNone, bool output)
    {
        if (includeNone)
        {
            yield return new BindingPoint(-1, "Enabled", Localizer.Localize("Input Enabled"),
                Cantabile.BindingPointKind.Midi, Cantabile.BindingPointParameterKind.None);

            for (int i = 0; i < 16; i++)
            {
                yield return new BindingPoint(i, string.Format("MidiNote{0}", i + 1), string.Format("MIDI Note {0} Activated", i + 1), Cantabile.BindingPointKind.Midi, Cantabile.BindingPointParameterKind.None);
            }
        }
    }

    #endregion
}
