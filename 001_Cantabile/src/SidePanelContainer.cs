/*
 * Builds a tabbed side panel and two supporting types. SidePanelView creates up to four tabs, each
 * a vertical splitter of two panels, and adds the first three only for editions with the matching
 * feature flag. Fixed tab IDs 0 to 3 let SelectTab and GetSelectedTab convert to and from
 * SidePanelTab. MixerChannelBase holds AssignmentMap children and a gain with change notification,
 * and chooses its concrete JSON type from a providerType key. ReportBuilder assembles an XML tree
 * of nested sections and lines through a chain of scopes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GuiKit;
using GuiKit.Composited;
using Cantabile;

public sealed class SidePanelView : ChannelPanel, IBindingHost
{
    private TabBar.Tab settingsTab;
    private PlaylistView playlistView;
    private StateListPanel stateListPanel;
    private SetListPanel setListPanel;
    private ItemSelectionPanel itemSelectionPanel;
    private RecordingListView recordingListView;
    private ItemListPanel itemListPanel;
    private MonitorListPanel monitorListPanel;
    private DiagnosticsPanel diagnosticsPanel;
    public SidePanelView()
    {
        AutomationGroup = true;
        AutomationId = ("SidePanelContainer");
        Width = 220D;
        MinWidth = 220D;
        Height = -1D;
        ((LayoutContainer)GetChannels()).Padding = (new EdgeInsets(2D, 0D, 3D, 0D));
        Splitter splitter;
        // Each edition block creates its panels inside the block, so the fields for an absent
        // edition stay null.
        if (AppInfo.HasEdition(FeatureFlag.LivePlus))
        {
            var subViews = ((View)GetChannels()).SubViews;
            var title = Localizer.Localize(StringTable2.Get(-1952079136));
            splitter = new Splitter(Orientation.Vertical);
            ((View)splitter).Background = (GuiTheme.FocusBorderColor);
            splitter.CanHideResizableView = (true);
            ((View)splitter).InitSubViews = (new View[]{recordingListView = new RecordingListView(), itemListPanel = new ItemListPanel()});
            var tab = new TabBar.Tab(title, splitter);
            ((View)tab).ID = 0;
            ((View)tab).TooltipInfo = (new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952179577)), Localizer.Localize(StringTable2.Get(-1952179540))));
            subViews.Add(tab);
        }
        if (AppInfo.HasEdition(FeatureFlag.LiveElite))
        {
            var subViews = ((View)GetChannels()).SubViews;
            var title = Localizer.Localize(StringTable2.Get(-1952057508));
            splitter = new Splitter(Orientation.Vertical);
            ((View)splitter).Background = (GuiTheme.FocusBorderColor);
            splitter.CanHideResizableView = (true);
            ((View)splitter).InitSubViews = (new View[]{playlistView = new PlaylistView(), setListPanel = new SetListPanel() { Gone = !AppInfo.HasEdition(FeatureFlag.Edit) }});
            var tab = new TabBar.Tab(title, splitter);
            ((View)tab).ID = 1;
            ((View)tab).TooltipInfo = (new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952179329)), Localizer.Localize(StringTable2.Get(-1952179350))));
            subViews.Add(tab);
        }
        if (AppInfo.HasEdition(FeatureFlag.Edit))
        {
            var subViews = ((View)GetChannels()).SubViews;
            var title = Localizer.Localize(StringTable2.Get(-1952179414));
            splitter = new Splitter(Orientation.Vertical);
            ((View)splitter).Background = (GuiTheme.FocusBorderColor);
            splitter.CanHideResizableView = (true);
            ((View)splitter).InitSubViews = (new View[]{stateListPanel = new StateListPanel(), itemSelectionPanel = new ItemSelectionPanel()});
            var tab = new TabBar.Tab(title, splitter);
            ((View)tab).ID = 2;
            ((View)tab).TooltipInfo = (new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952179239)), Localizer.Localize(StringTable2.Get(-1952179253))));
            settingsTab = tab;
            subViews.Add(tab);
        }
        var devicesSubViews = ((View)GetChannels()).SubViews;
        var devicesTitle = Localizer.Localize(StringTable2.Get(-1952179266));
        splitter = new Splitter(Orientation.Vertical);
        ((View)splitter).Background = (GuiTheme.FocusBorderColor);
        ((View)splitter).InitSubViews = (new View[]{monitorListPanel = new MonitorListPanel(), diagnosticsPanel = new DiagnosticsPanel()});
        var devicesTab = new TabBar.Tab(devicesTitle, splitter);
        ((View)devicesTab).ID = 3;
        ((View)devicesTab).TooltipInfo = (new TooltipInfo(Localizer.Localize(StringTable2.Get(-1952179284)), Localizer.Localize(StringTable2.Get(-1952180136))));
        devicesSubViews.Add(devicesTab);
        // With LiveElite, the tab holding the PlaylistView opens first. Otherwise the tab is
        // looked up by the ID of SidePanelTab.Monitor, which does nothing if no tab has that ID.
        if (AppInfo.HasEdition(FeatureFlag.LiveElite))
        {
            GetChannels().SelectTab(GetChannels().FindTab<PlaylistView>());
        }
        else
        {
            SelectTab(SidePanelTab.Monitor);
        }
        // Without any of the three editions only the tab with ID 3 remains, so the whole tab
        // container is marked Gone.
        if (!AppInfo.HasEdition(FeatureFlag.Edit) && !AppInfo.HasEdition(FeatureFlag.LivePlus) && !AppInfo.HasEdition(FeatureFlag.LiveElite))
        {
            ((LayoutElement)GetChannels()).Gone = true;
        }
    }
    /// <summary>
    /// Precondition: the Edit edition must be present, since settingsTab is assigned only then.
    /// </summary>
    public void SetHeaderText(string value)
    {
        ((Label)settingsTab).Text = value;
    }
    /// <summary>
    /// Reads the selected tab's ID back as a SidePanelTab; with nothing selected it reports
    /// SidePanelTab.SetList.
    /// </summary>
    public SidePanelTab GetSelectedTab()
    {
        if (GetChannels().GetSelected() == null)
        {
            return SidePanelTab.SetList;
        }
        return (SidePanelTab)(((View)GetChannels().GetSelected()).ID);
    }
    public void SelectTab(SidePanelTab tab)
    {
        // Matching by ID, not position, keeps this correct when editions drop tabs: with only Edit
        // present, the tab with ID 2 sits at index 0.
        int idx = EnumerableExtensions.FindFirstIndex(((View)GetChannels()).SubViews.OfType<TabBar.Tab>(), p => ((View)p).ID == (int)tab);
        if (idx >= 0)
        {
            GetChannels().SelectIndex(idx);
        }
    }
    /// <summary>
    /// Returns the PlaylistView of tab 1, which is null unless the LiveElite edition is present.
    /// </summary>
    public PlaylistView GetSetListPanel()
    {
        return (playlistView);
    }
    /// <summary>
    /// GetInfoPanel and GetInfoPanelRef both return the same SetListPanel field.
    /// </summary>
    public SetListPanel GetInfoPanel()
    {
        return (setListPanel);
    }
    public StateListPanel GetProgramPanel()
    {
        return (stateListPanel);
    }
    public ItemSelectionPanel GetNotePanel()
    {
        return (itemSelectionPanel);
    }
    public SetListPanel GetInfoPanelRef()
    {
        return (setListPanel);
    }
    /// <summary>
    /// RecordingListView and ItemListPanel exist only with LivePlus, and the panels of tab 2 only
    /// with Edit.
    /// </summary>
    public RecordingListView GetChannelStrip()
    {
        return (recordingListView);
    }
    public ItemListPanel GetEffectStrip()
    {
        return (itemListPanel);
    }
    /// <summary>
    /// Tab 3's diagnostics and monitor panels are created for every edition, so these two getters
    /// return non-null after construction.
    /// </summary>
    public DiagnosticsPanel GetEffectsPanel()
    {
        return (diagnosticsPanel);
    }
    public MonitorListPanel GetMixerPanel()
    {
        return (monitorListPanel);
    }
    /// <summary>
    /// No tab here lists racks; racks are objects of the song, so this is the object list of the
    /// song shown in the workspace's main rack pane.
    /// </summary>
    public TrackTreeView GetRackList()
    {
        // Reaches the pane through the enclosing WorkspaceLayout found by SuperviewOfType.
        return SuperviewOfType<WorkspaceLayout>().GetSidebarPanel().GetMainPane().RoutingPanel;
    }
    bool IBindingHost.KeepsBindingObject()
    {
        return true;
    }
}

public abstract class MixerChannelBase : MonitorItemBase, IChannelCollection, PetaJson.IJsonWriting
{
    /// <summary>
    /// Notified after OnGainChanged whenever SetGain changes the value; updated by the lock-free
    /// add and remove methods.
    /// </summary>
    private System.Action<MixerChannelBase> gainChanged;
    public abstract void ProcessBlock(MetronomeSettings settings, PluginChain input, PluginChain output);
    public abstract void Reset();
    public abstract NativeObjectProperties GetParameters();
    public abstract AudioOutput2 CreateState();
    public abstract void SetSampleRate(float sampleRate);
    [Configurable("channels")]
    private List<AssignmentMap> channels = new List<AssignmentMap>();
    [Configurable("gain")]
    private float gain = 1f;
    protected MixerChannelBase()
    {
    }
    public static void RegisterJsonTypes()
    {
        // For any discriminator other than providerType the reader returns null. For providerType
        // it maps the literal to a concrete subclass, the inverse of OnJsonWriting.
        Serializer.RegisterCustomReader(typeof(MixerChannelBase), new Func<PetaJson.IJsonReader, string, object>((reader, typeDiscriminator) =>
        {
            if (typeDiscriminator != "providerType")
            {
                return null;
            }
            return reader.ReadLiteral(new Func<object, object>(literal =>
            {
                var s = ((string)(literal));
                if (s == "AudioDeviceProvider")
                {
                    return (new MidiRouterNode());
                }
                if (s == "AutomationGroupProvider")
                {
                    return (new MidiRoutingPlugin());
                }
                // Any other literal ends reading with InvalidDataException naming the value.
                throw new System.IO.InvalidDataException(string.Format("Invalid provider type: '{0}'", literal));
            }));
        }));
    }
    public List<AssignmentMap> GetChannels()
    {
        return (channels);
    }
    public float GetGain()
    {
        return (gain);
    }
    public void SetGain(float value)
    {
        // Only a real change notifies: setting 0.5 twice raises the hook and the handlers once,
        // and OnGainChanged runs before the handlers.
        if (gain != value)
        {
            gain = value;
            OnGainChanged();
            if (gainChanged != null)
            {
                gainChanged(this);
            }
        }
    }
    protected virtual void OnGainChanged()
    {
    }
    public void AddChangeHandler(Action<MixerChannelBase> value)
    {
        // Same compare-and-swap retry loop as in BoundLabel: the store succeeds only if no other
        // thread replaced the delegate since it was read.
        var original = Volatile.Read(ref gainChanged);
        while (true)
        {
            var oldval = original;
            var newval = (Action<MixerChannelBase>)System.Delegate.Combine(oldval, value);

            original = Interlocked.CompareExchange(ref gainChanged, newval, oldval);
            if ((object)original == oldval)
                break;
        }
    }
    public void RemoveChangeHandler(Action<MixerChannelBase> value)
    {
        var original = Volatile.Read(ref gainChanged);
        while (true)
        {
            var oldval = original;
            // Removing a handler that was never added leaves the delegate unchanged, and the swap
            // still completes.
            var newval = (Action<MixerChannelBase>)System.Delegate.Remove(oldval, value);

            original = Interlocked.CompareExchange(ref gainChanged, newval, oldval);
            if ((object)original == oldval)
                break;
        }
    }
    public override bool IsRunning()
    {
        return (false);
    }
    public override bool IsInput() => IsMidiModule;
    public bool IsMidiModule
    {
        get
        {
            return (this is MidiRouterNode);
        }
    }
    public bool IsMonoChannel
    {
        get
        {
            return (this is MidiRoutingPlugin);
        }
    }
    public ConfigurationBase CreateItem()
    {
        return (new AssignmentMap());
    }
    void PetaJson.IJsonWriting.OnJsonWriting(PetaJson.IJsonWriter writer)
    {
        writer.WriteKey("providerType");
        // Anything that is not a MidiRouterNode is written as AutomationGroupProvider, which the
        // reader turns back into a MidiRoutingPlugin.
        writer.WriteStringLiteral(this is MidiRouterNode ? "AudioDeviceProvider" : "AutomationGroupProvider");
    }
    IEnumerable<ConfigurationBase> IChannelCollection.GetItems()
    {
        return (channels);
    }
    void IChannelCollection.SetItems(IEnumerable<ConfigurationBase> children)
    {
        channels.Clear();
        // Every child must be an AssignmentMap; the cast is checked while AddRange iterates, after
        // Clear has already run.
        channels.AddRange(children.Cast<AssignmentMap>());
    }
    public bool CanExport
    {
        get
        {
            return (false);
        }
    }
    public bool IsVisibleInUi
    {
        get
        {
            return (true);
        }
    }
    public bool RequiresSave
    {
        get
        {
            return (true);
        }
    }
}

internal sealed class ReportBuilder
{
    /// <summary>
    /// Innermost open section; BeginSection pushes a new scope, and EndSection returns to
    /// parentScope.
    /// </summary>
    private ReportBuilder.ReportScope currentScope;
    private XmlElementWriter root = new XmlElementWriter(StringTable2.Get(-1952117367));
    public ReportBuilder()
    {
        // Builds a fixed root, then a body element that becomes the root scope's container, then a
        // header block in the body, before any section opens.
        root.Add(new XmlElementWriter(StringTable2.Get(-1952117374)).Add(StringTable2.Get(-1952117321)));
        var body = new XmlElementWriter(StringTable2.Get(-1952114971));
        root.Add(body);
        currentScope = new ReportBuilder.ReportScope() { container = body };
        var header = new XmlElementWriter(StringTable2.Get(-1952115042)).SetAttribute(StringTable2.Get(-1952115056), StringTable2.Get(-1952115068));
        header.Add(new XmlElementWriter(StringTable2.Get(-1952115014)).SetAttribute(StringTable2.Get(-1952115022), StringTable2.Get(-1952115033)).SetAttribute(StringTable2.Get(-1952114849), StringTable2.Get(-1952114867)).AddText(StringTable2.Get(-1952114839)));
        body.Add(header);
    }
    public void WriteTo(TextWriter file)
    {
        root.WriteTo(file);
    }
    /// <summary>
    /// A section is an element tagged with className that holds a title block and a content
    /// element; later lines and sections go into the content until EndSection.
    /// </summary>
    public void BeginSection(string title, string className)
    {
        var section = new XmlElementWriter(StringTable2.Get(-1952115042));
        section.SetAttribute(StringTable2.Get(-1952115056), className);
        section.Add(new XmlElementWriter(StringTable2.Get(-1952115042)).SetAttribute(StringTable2.Get(-1952115056), StringTable2.Get(-1952058238))
            .Add(new XmlElementWriter(StringTable2.Get(-1952114926)).AppendValue(StringTable2.Get(-1952114937)))
            .Add(new XmlElementWriter(StringTable2.Get(-1952115014)).AppendValue(StringTable2.Get(-1952114889)).SetAttribute(StringTable2.Get(-1952115022), StringTable2.Get(-1952115033)).AddText(title)));
        var content = new XmlElementWriter(StringTable2.Get(-1952115042)).SetAttribute(StringTable2.Get(-1952115056), StringTable2.Get(-1952114902));
        section.Add(content);
        currentScope.container.Add(section);
        // Clearing the pending line makes the next AddLine after this section closes start a new
        // line element instead of extending the earlier one.
        currentScope.pendingLine = null;
        currentScope = new ReportBuilder.ReportScope() { parentScope = currentScope, container = content };
    }
    /// <summary>
    /// Must pair with an earlier BeginSection, since it needs the parent scope. It calls
    /// AppendValue on the section element, the content's parent, with values chosen by suppression
    /// and expansion.
    /// </summary>
    public void EndSection(bool expanded)
    {
        if (!currentScope.isSuppressed)
        {
            currentScope.container.GetParent().AppendValue(StringTable2.Get(-1952114728) + (expanded ? string.Empty : StringTable2.Get(-1952114739)));
        }
        else
        {
            currentScope.container.GetParent().AppendValue(StringTable2.Get(-1952114692));
        }
        if (!expanded)
        {
            currentScope.container.GetParent().AppendValue(StringTable2.Get(-1952114703));
        }
        // Suppression spreads upward: a suppressed section marks its parent, and each enclosing
        // section passes it on in turn as it closes.
        currentScope.parentScope.isSuppressed |= currentScope.isSuppressed;
        currentScope = currentScope.parentScope;
    }
    public void SuppressSection()
    {
        currentScope.isSuppressed = true;
    }
    public void AddLine(string format, object[] args)
    {
        AddLine(string.Format(format, args));
    }
    public void AddLine(string text)
    {
        // Consecutive AddLine calls in one scope extend the same line element: AddLine("a") then
        // AddLine("b") gives one element holding both texts.
        if (currentScope.pendingLine == null)
        {
            currentScope.pendingLine = new XmlElementWriter(StringTable2.Get(-1952114786));
            currentScope.container.Add(currentScope.pendingLine);
        }
        currentScope.pendingLine.AddText(text);
    }
    /// <summary>
    /// Per-section state: the parent scope, the element receiving content, the line element being
    /// extended, and whether the section is suppressed.
    /// </summary>
    private sealed class ReportScope
    {
        public ReportBuilder.ReportScope parentScope;
        public XmlElementWriter container;
        public XmlElementWriter pendingLine;
        public bool isSuppressed;
        public ReportScope()
        {
        }
    }
}
