/*
 * A MIDI input device that, once attached to a plugin chain, links its named MIDI ports into a
 * native hook host. Attach builds the chain: port hooks, links in a connection node, a mapper, an
 * optional channel group, the MIDI filter, and a processor slot linked to the native node. It then
 * gives each piece the plugin chain as container. Detach clears the containers, undoes the parent
 * links and disposes what Attach created. The configured channel, -1 for all, decides whether the
 * channel group is built. Slots added to or removed from the slot list are mirrored, index for
 * index, as handle bindings in the native node's hooks.
 */
using Cantabile;
using System;
using System.Collections.Generic;

public sealed class MidiInputChannel : MidiDeviceBase, IBindingSource, IHasInputPort, BindingSource
{
    /// <summary>
    /// Native host that receives the mirrored slot bindings and also serves as this device's input
    /// port.
    /// </summary>
    private NativeHookHost node;
    private MetronomeSettings settings;
    private ObservableList2<IAttachable> slots;
    /// <summary>
    /// Built only by Attach, and only when a single channel is set.
    /// </summary>
    private ChannelGroup channelGroup;
    private ChildCollectionHost mapper;
    private ConnectionNode connectionNode;
    /// <summary>
    /// 0 to 15 for one channel, or -1 for all channels.
    /// </summary>
    private int channel;
    private ProcessorSlot target;

    public MidiInputChannel()
    {
        this.target = new ProcessorSlot();
        this.slots = new ObservableList2<IAttachable>();
        this.node = new NativeHookHost(true);
        // -1 means all channels, which GetChannelMask reports as 0xFFFF.
        this.Channel = -1;
        // These handlers are set before any slot is added, so hook index i matches slot index i
        // from the start.
        this.slots.AfterInsert = new Action<int, IAttachable>(this.OnSlotInserted);
        this.slots.AfterRemove = new Action<int, IAttachable>(this.OnSlotRemoved);
    }

    public NativeHookHost GetNode()
    {
        return this.node;
    }

    public ChildCollectionHost GetMapper()
    {
        return this.mapper;
    }

    public ObservableList2<IAttachable> GetSlots()
    {
        return this.slots;
    }

    /// <summary>
    /// Each call creates a new channel group, mapper and connection node, so calls should alternate
    /// with Detach.
    /// </summary>
    internal void Attach(MetronomeSettings settings, PluginChain chain)
    {
        DebugLog.Error(StringTable2.cca(-1952118606), new object[] { base.Name });
        this.target.SetLinked(this.node);
        this.target.SetLabel(base.Name);
        this.target.SetLabel2(base.Name);
        base.GetMidiFilter().SetParent(this.target);
        if (this.Channel != -1)
        {
            this.channelGroup = new ChannelGroup();
            // Maps every source channel onto the configured one. For Channel 2 the target mask is
            // 1 << 2 = 4, shown to users as channel 3.
            this.channelGroup.GetItems().AddItem(new ChannelMapFilterItem { SourceChannels = 0xffffu, TargetChannels = 1u << this.Channel });
            this.channelGroup.SetParent(base.GetMidiFilter());
        }
        this.mapper = new ChildCollectionHost();
        ChildCollectionHost host = this.mapper;
        // With no channel group, the mapper attaches straight to the MIDI filter.
        IAttachable attachTarget = this.channelGroup;
        if (attachTarget == null)
        {
            attachTarget = base.GetMidiFilter();
        }
        host.SetAttached(attachTarget);
        this.connectionNode = new ConnectionNode();
        this.connectionNode.SetTarget(this.mapper);
        this.connectionNode.SetLabel(base.Name);
        // Adds one link per device name. Each link goes both into the connection node and into the
        // hooks of the port that settings return for that name.
        foreach (string str in base.GetMidiDevices())
        {
            ChannelLink link = new ChannelLink();
            this.connectionNode.GetItems().AddItem(link);
            settings.GetOrCreateMidiPort(str).GetHooks().AddItem(link);
        }
        this.connectionNode.SetContainer(chain);
        this.mapper.SetContainer(chain);
        if (this.channelGroup != null)
        {
            this.channelGroup.SetContainer(chain);
        }
        base.GetMidiFilter().SetContainer(chain);
        this.target.SetContainer(chain);
        this.node.SetContainer(chain);
        this.node.SetLabel(base.Name);
        this.settings = settings;
    }

    /// <summary>
    /// Runs only after Attach, detected by a non-null connection node. Containers are cleared
    /// first, starting from the native node. Parent links are removed next, and finally the objects
    /// are disposed and nulled, so a later Attach starts fresh.
    /// </summary>
    internal void Detach()
    {
        if (this.connectionNode != null)
        {
            this.node.SetContainer(null);
            this.target.SetContainer(null);
            base.GetMidiFilter().SetContainer(null);
            if (this.channelGroup != null)
            {
                this.channelGroup.SetContainer(null);
            }
            this.mapper.SetContainer(null);
            this.connectionNode.SetContainer(null);
            base.GetMidiFilter().SetParent(null);
            if (this.channelGroup != null)
            {
                this.channelGroup.SetParent(null);
                this.channelGroup.Dispose();
                this.channelGroup = null;
            }
            if (this.mapper != null)
            {
                this.mapper.SetAttached(null);
                this.mapper.Dispose();
                this.mapper = null;
            }
            if (this.connectionNode != null)
            {
                this.connectionNode.SetTarget(null);
                this.connectionNode.Dispose();
                this.connectionNode = null;
            }
        }
    }

    [ConfigurableAttribute("channel")]
    public int Channel
    {
        get
        {
            return this.channel;
        }
        set
        {
            this.channel = value;
        }
    }

    /// <summary>
    /// Channel 5 gives 1 &lt;&lt; 5 = 0x20, and Channel -1 gives 0xFFFF.
    /// </summary>
    public override ushort GetChannelMask()
    {
        return (ushort) ((this.Channel == -1) ? 0xffff : (1 << this.Channel));
    }

    /// <summary>
    /// Only one channel can be held. A full mask means all channels, and any other mask keeps its
    /// lowest set bit. For example, 0x0014 (bits 2 and 4) sets Channel 2, and a mask of 0 sets -1.
    /// </summary>
    public override void SetChannelMask(ushort mask)
    {
        if (mask == 0xffff)
        {
            this.Channel = -1;
        }
        else
        {
            for (int i = 0; i < 0x10; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    this.Channel = i;
                    return;
                }
            }
            this.Channel = -1;
        }
    }

    public override ProcessorSlot GetTarget()
    {
        return this.target;
    }

    public override bool IsAvailable()
    {
        return ((this.node != null) && this.node.IsActive());
    }

    string IBindingSource.GetStoredName()
    {
        return (StringTable2.cca(-1952118451) + base.Name);
    }

    string IBindingSource.GetBindingDisplayName()
    {
        return base.Name;
    }

    IEnumerable<string> IBindingSource.GetBindingAliases()
    {
        return base.GetAliasList();
    }

    bool IBindingSource.__n7b1c92a38126d36a3ff79155()
    {
        return false;
    }

    bool IBindingSource.CanBindAsTarget()
    {
        return true;
    }

    string BindingSource.GetBindingDisplayName()
    {
        return base.Name;
    }

    string BindingSource.GetPickerDescription(bool flag)
    {
        return Localizer.Localize(StringTable2.cca(-1952061259));
    }

    /// <summary>
    /// Yields sixteen MIDI binding points, indexed 0 to 15 with 1-based numbers in their text, but
    /// only when includeAll is true; otherwise it yields nothing.
    /// </summary>
    IEnumerable<BindingPoint> BindingSource.ListBindingPoints(bool flag, bool includeAll)
    {
        if (includeAll)
        {
            for (int i = 0; i < 0x10; i++)
            {
                yield return new BindingPoint(i, string.Format(StringTable2.cca(-1952061237), i + 1), string.Format(StringTable2.cca(-1952061185), i + 1), BindingPointKind.Midi, BindingPointParameterKind.None);
            }
        }
    }

    IBindingSource BindingSource.GetResolvedFrom()
    {
        return this;
    }

    /// <summary>
    /// Reports no index levels, so the three level methods below throw InvalidOperationException
    /// whenever they are called.
    /// </summary>
    int IBindingSource.GetIndexLevelCount()
    {
        return 0;
    }

    string IBindingSource.GetIndexLevelName(int index)
    {
        throw new InvalidOperationException();
    }

    IEnumerable<int> IBindingSource.GetIndexLevelValues(int index)
    {
        throw new InvalidOperationException();
    }

    string IBindingSource.GetIndexValueText(int index, int value)
    {
        throw new InvalidOperationException();
    }

    BindingSource IBindingSource.ResolveBindingPoints(int[] indices)
    {
        return this;
    }

    IHandleProvider IHasInputPort.GetInputPort()
    {
        return this.node;
    }

    /// <summary>
    /// Inserts a binding at the same index as the slot, so hook position i keeps targeting slot i.
    /// </summary>
    private void OnSlotInserted(int index, IAttachable slot)
    {
        HandleBinding item = new HandleBinding();
        item.SetTarget(slot);
        this.node.GetHooks().Insert(index, item);
    }

    private void OnSlotRemoved(int index, IAttachable slot)
    {
        // Reads the binding before removing it so it can still be detached and disposed. It
        // expects the hook at this index to be the HandleBinding made in OnSlotInserted.
        HandleBinding binding = (HandleBinding) this.node.GetHooks()[index];
        this.node.GetHooks().RemoveAt(index);
        binding.SetTarget(null);
        binding.Dispose();
    }
}
