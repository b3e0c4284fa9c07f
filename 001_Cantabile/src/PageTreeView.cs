/*
 * Shows a profiler call tree as an indented, flat list with name, load and latency columns. A
 * hidden root NodeState mirrors the CallNode tree and keeps each node's expanded flag.
 * _activeViews is the pre-order list of visible nodes, and its indices are the list's row indices.
 * SetRoot either reattaches new data to the existing NodeState tree, keeping expansion, or
 * rebuilds it collapsed. Expanding and collapsing splice _activeViews and issue matching row
 * inserts and deletes, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;
using static GuiKit.Composited.ListView;
using Cantabile.Resources;

internal sealed class PageTreeView : ListProviderBase
{
    IItemSource _context;
    SamplingProfiler.SampleRecord _plugin;
    /// <summary>
    /// Sentinel with no node. It never appears in _activeViews, so its children are the top-level
    /// rows.
    /// </summary>
    NodeState _root = new NodeState(null);
    /// <summary>
    /// Visible nodes in display order: index i is list row i, which GetItemCount, GetItemView and
    /// the key handler rely on.
    /// </summary>
    List<NodeState> _activeViews = new List<NodeState>();

    public PageTreeView() : base(GetColumnSpecs())
    {
        // The root stays expanded so its children are shown; SetExpanded refuses to change it.
        _root.expanded = true;
    }

    static SelectDrawable s_rowBackground = new SelectDrawable(new[]
    {
        new SelectDrawable.Option(ControlState.Selected, ControlState.Selected, GuiTheme.ButtonDrawable),
        new SelectDrawable.Option(ControlState.MouseOver, ControlState.MouseOver, GuiTheme.InputImage),
        new SelectDrawable.Option(ControlState.Highlighted, ControlState.Highlighted | ControlState.Disabled | ControlState.Focused, GuiTheme.DisabledImage)
    });

    static SelectColor s_textColor = new SelectColor(new[]
    {
        new SelectColor.Option(ControlState.Selected, ControlState.Selected, GuiTheme.BackdropColor),
        new SelectColor.Option(ControlState.Focused, ControlState.Focused, GuiTheme.BackdropColor),
        new SelectColor.Option(ControlState.MouseOver, ControlState.MouseOver, GuiTheme.BackdropColor),
        new SelectColor.Option(GuiTheme.OverlayColor)
    });

    public IItemSource GetContext()
    {
        return _context;
    }

    public void SetContext(IItemSource value)
    {
        _context = value;
    }

    public SamplingProfiler.SampleRecord GetRoot()
    {
        return _plugin;
    }

    public void SetRoot(SamplingProfiler.SampleRecord instance)
    {
        // Same instance: rows stay as they are.
        if (_plugin == instance)
            return;

        if (instance == null)
        {
            _plugin = null;
            // Emptying the root and rebuilding the lookup leaves no rows for the reload.
            _root.children.Clear();
            RebuildActiveLookup();
            list.ReloadData();
            return;
        }

        _plugin = instance;

        // When the existing tree matches, only node references are swapped and the on-screen rows
        // are rebound in place, so expansion state survives. Otherwise a fresh tree is built with
        // every node below the root collapsed.
        if (ViewMatchesPlugin(_root, _plugin))
        {
            ReattachPluginInstance(_root, _plugin);
            foreach (var activeView in list.GetActiveViews())
            {
                ((NodeRowView) activeView.View).Bind(_activeViews[activeView.Index], _plugin, GetContext());
            }
        }
        else
        {
            _root = BuildViewHierarchy(_plugin);
            _root.expanded = true;
            RebuildActiveLookup();
            list.ReloadItems();
        }
    }

    /// <summary>
    /// Compares the NodeState tree with a new CallNode tree by name, descending only into expanded
    /// nodes. A collapsed node matches on its name alone, because ReattachPluginInstance rebuilds
    /// its hidden subtree anyway. The sentinel root built in the constructor has no node, so the
    /// first SetRoot always rebuilds.
    /// </summary>
    bool ViewMatchesPlugin(NodeState view, SamplingProfiler.CallNode plugin)
    {
        if (view.node == null)
            return false;

        if (view.node.Name != plugin.Name)
            return false;

        if (!view.expanded)
            return true;

        if (view.node.Children == null && plugin.Children == null)
            return true;

        if (view.node.Children == null || plugin.Children == null)
            return false;

        if (view.children.Count != plugin.Children.Count)
            return false;

        for (int i=0; i<view.node.Children.Count; i++)
        {
            if (!ViewMatchesPlugin(view.children[i], plugin.Children[i]))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Points each NodeState at its counterpart in the new tree. Under a collapsed node the
    /// children are rebuilt from the new data, which leaves _activeViews unchanged because they are
    /// hidden. Under an expanded node the children are paired by index, relying on
    /// ViewMatchesPlugin having checked equal counts.
    /// </summary>
    void ReattachPluginInstance(NodeState view, SamplingProfiler.CallNode plugin)
    {
        view.node = plugin;
        if (!view.expanded)
        {
            view.children.Clear();
            if (plugin.Children!=null)
            {
                foreach (var p in plugin.Children)
                {
                    view.children.AddItem(BuildViewHierarchy(p));
                }
            }
        }
        else
        {
            if (view.node.Children == null && plugin.Children == null)
                return; // Top out

            for (int i = 0; i < view.children.Count; i++)
            {
                ReattachPluginInstance(view.children[i], plugin.Children[i]);
            }
        }
    }

    /// <summary>
    /// Builds a collapsed NodeState subtree; the children list's insert hook sets each parent link.
    /// </summary>
    NodeState BuildViewHierarchy(SamplingProfiler.CallNode plugin)
    {
        var view = new NodeState(plugin);
        if (plugin.Children!=null)
        {
            foreach (var f in plugin.Children)
            {
                view.children.AddItem(BuildViewHierarchy(f));
            }
        }
        return view;
    }

    /// <summary>
    /// Recomputes the visible list from scratch in pre-order, excluding the root itself; callers
    /// then reload the list.
    /// </summary>
    void RebuildActiveLookup()
    {
        _activeViews.Clear();
        AddToFlattenedViewHierarchy(_root);
    }

    void AddToFlattenedViewHierarchy(NodeState view)
    {
        foreach (var child in view.children)
        {
            _activeViews.Add(child);
            if (child.expanded)
                AddToFlattenedViewHierarchy(child);
        }
    }

    static SegmentedBar.Segment[] GetColumnSpecs()
    {
        return new SegmentedBar.Segment[]
        {
            // Meters
            new SegmentedBar.Segment
            {
                Key = StringTable2.cca(-1952057854),
                Label = Localizer.Localize(Texts.Results_Meters),
                Width = 300,
                IsResizable = true,
            },

            // Load
            new SegmentedBar.Segment
            {
                Key = StringTable2.cca(-1952137910),
                Label = Localizer.Localize(Texts.Results_Load),
                Width = 90,
                IsResizable = true,
                Alignment = Gravity.Middle | Gravity.Right,
            },

            // Latency
            new SegmentedBar.Segment
            {
                Key = StringTable2.cca(-1952137874),
                Label = Localizer.Localize(Texts.Results_Latency),
                Width = 90,
                IsResizable = true,
                Alignment = Gravity.Middle | Gravity.Right,
            },

        };
    }

    public override int GetItemCount()
    {
        return _activeViews.Count;
    }

    public override double GetItemHeight(int item)
    {
        // Matches the HeaderLabel height of 24.
        return 24;
    }

    public override View GetItemView(int item)
    {
        // A recycled row still shows its previous node, so Bind runs for new and reused rows
        // alike.
        var view = list.GetReusableView<NodeRowView>();
        if (view == null)
        {
            view = new NodeRowView();
        }
        view.Bind(_activeViews[item], _plugin, GetContext());
        return view;
    }

    /// <summary>
    /// Inserts the visible descendants of view into _activeViews in pre-order from insertAt,
    /// descending into children that are themselves expanded. insertAt ends one past the last
    /// inserted row.
    /// </summary>
    void FlattenView(NodeState view, ref int insertAt)
    {
        for (int i = 0; i < view.children.Count; i++)
        {
            var child = view.children[i];
            _activeViews.Insert(insertAt++, child);
            if (child.HasChildren() && child.expanded)
            {
                FlattenView(child, ref insertAt);
            }
        }
    }

    /// <summary>
    /// Removes the rows FlattenView inserted and returns their count. Every removal is at removeAt
    /// because later rows shift down after each one. This depends on the descendants' expanded
    /// flags being the same as when they were flattened, which holds while only visible rows are
    /// toggled.
    /// </summary>
    int UnflattenView(NodeState view, int removeAt)
    {
        int removed = 0;
        for (int i = 0; i < view.children.Count; i++)
        {
            var child = view.children[i];
            _activeViews.RemoveAt(removeAt);
            removed++;
            if (child.HasChildren() && child.expanded)
            {
                removed += UnflattenView(child, removeAt);
            }
        }
        return removed;
    }

    void SetExpanded(NodeState view, bool expanded)
    {
        if (view == _root)
            return;

        if (view.expanded == expanded || !view.HasChildren())
            return;

        // The index is taken before anything moves: the node's own row stays put and its
        // descendants go right after it.
        int index = _activeViews.IndexOf(view);
        view.expanded = expanded;

        // Only a row currently realised on screen gets its expander updated here; other rows pick
        // up the state from Bind later.
        var p = list.FindActiveItem<NodeRowView>(index);
        if (p != null)
        {
            p.SetExpanded(view.expanded);
        }

        // Example: a node at row 2 with three visible descendants. FlattenView fills rows 3, 4 and
        // 5 and leaves insertAt at 6, so InsertItem runs for 3 to 5.
        if (expanded)
        {
            int insertAt = index + 1;
            FlattenView(view, ref insertAt);

            list.StartUpdates();
            for (int i = index + 1; i < insertAt; i++)
            {
                list.InsertItem(i);
            }
            list.EndUpdates();
        }
        else
        {
            // Collapsing that same node removes rows 3 to 5 as three deletions at row 3. The
            // descendants keep their own expanded flags, so expanding again restores the same
            // rows.
            int removeCount = UnflattenView(view, index + 1);

            list.StartUpdates();
            for (int i = 0; i < removeCount; i++)
            {
                list.DeleteItem(index + 1);
            }
            list.EndUpdates();

        }
    }

    protected override bool OnPreviewKeyEvent(View view, Key key)
    {
        // Only key presses with Control held are handled here; everything else goes to the base
        // handler.
        if (key.EventKind == KeyEventKind.Pressed && (key.Modifiers & KeyModifiers.Control) == KeyModifiers.Control && GetListProvider() != null)
        {
            // Which info?
            int current = list.CurrentItem;

            if (current>=0 && current<_activeViews.Count)
            {
                var info = _activeViews[current];

                switch (key.KeyCode)
                {
                    // Expand/Collapse -- level
                    case 37:
                        // Key code 37: on a leaf or a collapsed node, collapse the parent and
                        // select it; otherwise collapse the current node.
                        if (info.children == null || info.children.Count == 0 || !info.expanded)
                        {
                            // Already collapsed or can't be, move to parent
                            var parent = info.parent;
                            if (parent != null)
                            {
                                SetExpanded(parent, false);
                                // Collapsing the parent removes only rows below it, so its index
                                // is unchanged when looked up here.
                                list.MoveCurrentItem(_activeViews.IndexOf(parent), SelectMode.Select, true);
                            }
                        }
                        else
                        {
                            SetExpanded(info, false);
                        }
                        return true;

                    // Key code 39 expands the current node; SetExpanded ignores leaves and nodes
                    // that are already expanded.
                    case 39:
                        SetExpanded(info, true);
                        return true;
                }
            }
        }

        return base.OnPreviewKeyEvent(view, key);
    }

    /// <summary>
    /// One list row: the expander button and the name share an indented horizontal layout, followed
    /// by the load and latency labels. Rows are recycled, so Bind refills every field for whichever
    /// NodeState the row now shows.
    /// </summary>
    class NodeRowView : NavigableListRow
    {
        NodeState _info;
        LinearLayout v_images;
        Label v_plugin_name;
        Label v_latency;
        Label v_load;
        ImageToggleButton v_expander;

        public NodeRowView() : base(ViewKind.TreeItem)
        {
            var v = new RootLayout
            {
                IsDivider = false,
                InitSubViews = new View[]
                {
                    v_images = new LinearLayout(Orientation.Horizontal)
                    {
                        Gravity = Gravity.Middle | Gravity.Left,
                        ShouldClip = true,
                        InitSubViews = new View[] {
                            v_expander = new ImageToggleButton(Localizer.Localize(StringTable2.cca(-1952087008)), Cantabile.Resources.Texts.KeyUp)
                            {
                                MarginLeft = 5,
                                TakesFocus = false,
                                Click = Control_Click,
                            },

                            v_plugin_name = new HeaderLabel(Cantabile.Resources.Texts.KeyDown, Gravity.Middle | Gravity.Right)
                            {
                                Gravity = Gravity.Middle | Gravity.Left,
                            }
                        },
                    },

                    v_load = new HeaderLabel(Cantabile.Resources.Texts.KeyDown, Gravity.Middle | Gravity.Right),

                    v_latency = new HeaderLabel(Cantabile.Resources.Texts.KeyDown, Gravity.Middle | Gravity.Right),
                },
            };

            ContentView = v;
            SubViews.Add(ContentView);
        }

        void Control_Click()
        {
            // Toggles through the owning PageTreeView so that _activeViews and the list rows
            // change together, not just this row's button.
            SuperviewOfType<PageTreeView>().SetExpanded(_info, !_info.expanded);
        }

        int _level;
        public int GetDepth()
        {
            return _level;
        }

        public void SetDepth(int value)
        {
            _level = value;
            // Indentation is 20 per level: top-level rows (depth 0) get 0, and their children get
            // 20.
            v_images.MarginLeft = value * 20;
        }

        public bool GetExpanded()
        {
            return v_expander.StateChecked;
        }

        public void SetExpanded(bool value)
        {
            v_expander.StateChecked = value;
        }

        public bool GetExpanderVisible()
        {
            return v_expander.Visible;
        }

        public void SetExpanderVisible(bool value)
        {
            v_expander.Visible = value;
        }

        public string FormatShare(uint load, SamplingProfiler.SampleRecord plugin, IItemSource attachedPlugin)
        {
            // Example: if load times GetStartTimestamp times processId, divided by GetFrequency
            // times threadId, gives 0.1234, the text is "12.3%", and 0.5 gives "50%". Anything
            // under 0.001 shows the Texts.KeyDown string instead.
            double f = (double)load * (double)attachedPlugin.GetStartTimestamp() * plugin.processId / (attachedPlugin.GetFrequency() * plugin.threadId);
            if (f < 0.001)
                return Cantabile.Resources.Texts.KeyDown;
            return string.Format("{0:0.#}%", f * 100.0);
        }

        public void Bind(NodeState info, SamplingProfiler.SampleRecord plugin, IItemSource attachedPlugin)
        {
            _info = info;

            this.SetExpanded(info.expanded);
            this.SetDepth(info.GetDepth());
            this.SetExpanderVisible(info.HasChildren());
            v_plugin_name.Text = info.node.Name;
            // Load uses MaxTicks and latency uses the average ticks, both scaled by the same
            // FormatShare formula.
            v_load.Text = FormatShare(info.node.MaxTicks, plugin, attachedPlugin);
            v_latency.Text = FormatShare(info.node.GetAverageTicks(), plugin, attachedPlugin);
        }

        class HeaderLabel : Label
        {
            public HeaderLabel(string text, Gravity gravity = Gravity.Middle|Gravity.Right) : base(text)
            {
                Gravity = gravity;
                Width = -1;
                Height = 24;
                Padding = new EdgeInsets(3, 4, 3, 3);
                Font = GuiTheme.DefaultFont;
                // Every HeaderLabel shares these static selectors, which pick a background and
                // text color from the label's control state.
                Background = s_rowBackground;
                TextColor = s_textColor;
                Multiline = false;
            }
        }
    }

    /// <summary>
    /// View state kept alongside a CallNode: the expanded flag and the parent link. The children
    /// list's hooks set parent on insert and clear it on removal, so parent links follow list
    /// changes without extra code.
    /// </summary>
    class NodeState
    {
        public NodeState(SamplingProfiler.CallNode info)
        {
            node = info;
            children.BeforeInsert = (i, v) =>
            {
                v.parent = this;
            };
            children.AfterRemove = (i, v) =>
            {
                v.parent = null;
            };
        }

        public int GetDepth()
        {
            // The root has no parent and gets depth -1, so its children are at depth 0.
            if (parent == null)
                return -1;
            return parent.GetDepth() + 1;
        }

        public bool HasChildren()
        {
            return children != null && children.Count > 0;
        }

        public SamplingProfiler.CallNode node;
        public bool expanded;
        public NodeState parent;
        public ObservableList2<NodeState> children = new ObservableList2<NodeState>();
    }
}
