/*
 * A project item that hosts a MIDI filter in a chain of routing nodes built in the constructor. A
 * connection node targets the native hook host and holds a channel link; that link parents the
 * channel group, which is attached to the child collection host that the endpoint node targets.
 * Lifecycle overrides connect this chain to the owner. OnValidating and OnDetached set and clear
 * the input side's containers, OnStarted binds the endpoint node to a plugin aux channel and
 * OnReset undoes that, and OnLoaded and OnSaved set and clear the filter's routing graph. A
 * bank/program-change hook is added or removed according to an owner setting, and logging attaches
 * a callback to the endpoint node.
 */
using System;
using System.Collections.Generic;
using Cantabile.Core;
using Cantabile.Racks;

public sealed class MidiFilterPlugin : ProjectItem, ILogSource, IDescribable, FilterDocument
{
    private NativeHookHost m_hookRouter;
    private ConnectionNode m_routerInput;
    private EndpointNode m_routerOutput;
    private ChannelLink m_inputProxy;
    private ChildCollectionHost m_docsMapper;
    private MidiControllerHook m_suppressHook;
    [Configurable("midiFilter", IsRequired = true)]
    private ChannelGroup m_midiFilter;
    private int m_pluginRouterIndex = -1;

    public MidiFilterPlugin()
    {
        this.m_hookRouter = new NativeHookHost(true);
        this.m_routerInput = new ConnectionNode();
        this.m_routerOutput = new EndpointNode();
        this.m_inputProxy = new ChannelLink();
        this.m_midiFilter = new ChannelGroup();
        // Structural updates of the group mark the owner as modified, while enabled-state changes
        // make the owner refresh its MIDI filters. Both handlers do nothing while the item has no
        // owner.
        this.m_midiFilter.Updated = __OnMidiFilterKindChanged;
        this.m_midiFilter.AnyEnabledChanged = __OnMidiFilterValueChanged;
        this.m_docsMapper = new ChildCollectionHost();

        // These calls link the chain end to end. The endpoint label set below is replaced with the
        // plain item name once OnStarted binds the node.
        m_routerInput.SetTarget(m_hookRouter);
        m_routerInput.GetItems().Add(m_inputProxy);
        m_midiFilter.SetParent(m_inputProxy);
        m_docsMapper.SetAttached(m_midiFilter);
        m_routerOutput.SetTarget(m_docsMapper);

        m_routerOutput.SetLabel("[maps]" + this.Name);
    }

    [System.Runtime.CompilerServices.SpecialName]
    public override bool __ne097eceea17289181e32b985()
    {
        // Reports true unconditionally.
        return true;
    }

    public ConnectionNode GetOutputRouting()
    {
        return m_routerInput;
    }

    public NativeHookHost GetNoteInput()
    {
        return m_hookRouter;
    }

    protected override void OnOwnerChanged()
    {
        base.OnOwnerChanged();
        // UpdateBankProgramHook reads settings from the owner, so it is only called once an owner
        // is set.
        if (GetOwner() != null) UpdateBankProgramHook();
    }


    internal void UpdateBankProgramHook()
    {
        // The hook is created at most once and kept while the owner's
        // switch-preset-on-program-change setting is on. When the setting is off, the hook is
        // removed from the collection and disposed. Repeated calls with an unchanged setting
        // change nothing.
        if (GetOwner().GetSwitchPresetOnProgramChange())
        {
            // Setup hook
            if (m_suppressHook == null)
            {
                m_suppressHook = new MidiControllerHook();
                m_suppressHook.SetEventKind(MidiControllerEventKind.BankedProgramChange);
                m_suppressHook.SetControllerValue(8421504);
                m_suppressHook.SetRoutingMode(MidiHookRoutingMode.Suppress);
                m_suppressHook.SetValueChanged(new Action<MidiControllerEventInfo>(__OnSuppressHook));
                this.m_docsMapper.GetItems().Add(m_suppressHook);
            }
        }
        else
        {
            // Remove hook
            if (m_suppressHook != null)
            {
                m_docsMapper.GetItems().Remove(m_suppressHook);
                m_suppressHook.Dispose();
                m_suppressHook = null;
            }
        }
    }

    void __OnSuppressHook(MidiControllerEventInfo value)
    {
        if (GetOwner() == null)
            return;

        var patch = GetOwner().GetPluginInstance();
        if (patch == null)
            return;

        // Positions outside the range from 0 up to, but not including, the plugin's GetLatency()
        // are ignored. For example, with a latency of 10, a LowLimit of 3 seeks to 3, while 10 or
        // -1 does nothing.
        if (value.LowLimit >= 0 && value.LowLimit < patch.GetLatency())
        {
            patch.SeekTo(value.LowLimit);
        }
    }

    public ChannelGroup GetMidiFilter()
    {
        return this.m_midiFilter;
    }

    internal override void OnLoaded()
    {
        base.OnLoaded();
        // The filter gets the owner's routing graph on load and loses it again on save.
        GetMidiFilter().SetRouting(GetOwner().GetRoutingGraph());
    }

    internal override void OnSaved()
    {
        base.OnSaved();
        GetMidiFilter().SetRouting(null);
    }

    internal override void OnStarted()
    {
        // A negative index means no matching aux channel was found. It is stored as it is, so
        // OnReset also skips teardown.
        this.m_pluginRouterIndex = GetOwner().GetPluginInstance().FindChannelIndex(true, PluginPortName);
        if (this.m_pluginRouterIndex < 0)
            return;

        // The aux channel's native resource is pointed at the endpoint node. Each node then gets
        // the owner's automation context and the item name, which replaces the label set in the
        // constructor.
        GetOwner().GetPluginInstance().GetAuxChannel(this.m_pluginRouterIndex).SetNativeResource(m_routerOutput);

        m_routerOutput.SetContainer(GetOwner().GetAutomationContext());
        m_routerOutput.SetLabel(this.Name);

        m_midiFilter.SetContainer(GetOwner().GetAutomationContext());
        m_midiFilter.SetLabel(this.Name);

        m_docsMapper.SetContainer(GetOwner().GetAutomationContext());
        m_docsMapper.SetLabel(this.Name);
    }

    internal override void OnReset()
    {
        if (this.m_pluginRouterIndex < 0)
            return;

        // Teardown clears the containers in the reverse order of OnStarted before releasing the
        // aux channel resource.
        m_docsMapper.SetContainer(null);
        m_midiFilter.SetContainer(null);
        m_routerOutput.SetContainer(null);

        GetOwner().GetPluginInstance().GetAuxChannel(this.m_pluginRouterIndex).SetNativeResource(null);
    }

    internal override void OnValidating()
    {
        base.OnValidating();
        m_routerInput.SetLabel(this.Name);
        m_routerInput.SetContainer(GetOwner().GetAutomationContext());

        m_hookRouter.SetLabel(this.Name);
        m_hookRouter.SetContainer(GetOwner().GetAutomationContext());
    }

    internal override void OnAttached()
    {
        base.OnAttached();
    }

    internal override void OnDetached()
    {
        base.OnDetached();
        // Clears the containers that OnValidating set.
        m_hookRouter.SetContainer(null);
        m_routerInput.SetContainer(null);
    }

    void ILogSource.StartLogging(Action<MidiMessage> callback)
    {
        // The callback receives messages arriving at the endpoint node; StopLogging passes null to
        // detach it.
        this.m_routerOutput.SetHandler(callback);
    }

    void ILogSource.StopLogging()
    {
        this.m_routerOutput.SetHandler(null);
    }

    ChannelGroup FilterDocument.GetMidiFilter()
    {
        // The explicit interface member returns the same group as the public GetMidiFilter.
        return this.m_midiFilter;
    }

    void __OnMidiFilterKindChanged()
    {
        if (GetOwner() != null)
        {
            GetOwner().OnModified(false, ModifySource.PluginMidiFilter);
        }
    }

    void __OnMidiFilterValueChanged()
    {
        if (GetOwner() != null)
        {
            GetOwner().RefreshMidiFilters();
        }
    }
    
}
