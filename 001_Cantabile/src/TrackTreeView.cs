/*
 * Shows a rack document as a two-level list: each document object is a group row, its routes
 * (Connection) are child rows, and one extra top-level row follows the last object. SetDocument
 * connects the view to the document's item, route, active and undo-batch events, which the
 * handlers mirror into group and child changes. Document updates between a batch's changing and
 * changed events are applied to the list as one update. Edit, view and state commands arrive
 * through a CommandDispatcher built over this view, and each command's enabled state reuses the
 * same check the command runs, often as a dry run. Copy and paste use the clipboard formats
 * "Action" for objects and "ChildAction" for routes. Drag reordering keeps objects at index 2 or
 * above and keeps routes inside a single parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;
using GuiKit.DataTransfer;

/// <summary>
/// Group index N is always document object N; index Count is the extra trailing row, and child
/// index Count of an object is its trailing menu row.
/// </summary>
public sealed class TrackTreeView : GroupedListBase, IProvideCommandTarget, IListProviderWithMoveSupport
{
    /// <summary>
    /// Null until SetDocument is given a document. SourceCount, SelectItem and GetItemsAtRows check
    /// for null; the other members dereference it directly, so they need a document to be set.
    /// </summary>
    RackDocument _target;
    /// <summary>
    /// Created once in the constructor over this instance and returned for every command-target
    /// request.
    /// </summary>
    CommandDispatcher _commandTarget;

    /// <summary>
    /// The column set from CreateColumns is passed to the base constructor, so the header and
    /// editor can be configured here.
    /// </summary>
    public TrackTreeView() : base(CreateColumns())
    {
        _commandTarget = new CommandDispatcher(this);
        GetHeader().SetMessage(Localizer.Localize("actionSetView"));
        GetHeader().SetVisibilityFlags(1);
        GetHeader().SetUrl("actionSetSelection");
        list.InsertMarkerView = GuiTheme.CreateDivider();
    }

    /// <summary>
    /// The requested default target is ignored; the same dispatcher is returned every time.
    /// </summary>
    ICommandTarget IProvideCommandTarget.GetCommandTarget(string defaultTarget)
    {
        return _commandTarget;
    }

    public RackDocument GetDocument()
    {
        return _target;
    }

    // Call this to supply a rack document
    public void SetDocument(RackDocument value)
    {
        // Handlers must come off the old document before the field is overwritten at the
        // assignment below. Otherwise the old document would keep calling into this view with
        // indices that no longer match the list.
        if (_target != null)
        {
            _target.UnsubscribeItemAdded(OnItemAdded);
            _target.UnsubscribeItemRemoved(OnItemRemoved);
            _target.UnsubscribeItemMoved(OnItemMoved);

            _target.UnsubscribeChildInserted(OnChildInserted);
            _target.UnsubscribeChildRemoved(OnChildRemoved);
            _target.UnsubscribeChildMoved(OnChildMoved);

            // The undo manager's changing/changed pair brackets each batch of document edits so
            // the list can defer its updates until the batch ends.
            _target.GetUndoManager().RemoveChanging(OnBatchBegin);
            _target.GetUndoManager().RemoveChanged(OnBatchEnd);

            _target.UnsubscribeActiveChanged(OnActiveChanged);
        }

        // The same set of handlers that was removed from the old document is attached to the new
        // one, keeping subscriptions balanced across repeated calls.
        _target = value;

        if (_target != null)
        {
            _target.SubscribeItemAdded(OnItemAdded);
            _target.SubscribeItemRemoved(OnItemRemoved);
            _target.SubscribeItemMoved(OnItemMoved);

            _target.SubscribeChildInserted(OnChildInserted);
            _target.SubscribeChildRemoved(OnChildRemoved);
            _target.SubscribeChildMoved(OnChildMoved);

            _target.GetUndoManager().AddChanging(OnBatchBegin);
            _target.GetUndoManager().AddChanged(OnBatchEnd);

            _target.SubscribeActiveChanged(OnActiveChanged);
        }

        // Runs even when the value is null; SourceCount then returns 0, so the list is emptied.
        ReloadEntries();

        // Select first row
        if (_target != null)
        {
            // Row 0 is made current only when a document exists; with none there are no rows to
            // select.
            list.MoveCurrentItem(0, SelectMode.Move, true);
        }
    }

    // Select the row of the rack host that holds the rack (directly or nested); no row, no change
    public void SelectItem(Rack rack)
    {
        if (_target == null)
            return;

        // FindFirstIndex yields an index into the object list, which is also the group index. A
        // result of -1 (no host holds the rack) leaves the selection unchanged.
        int index = _target.GetObjects().FindFirstIndex(o => o is RackHost2 host && host.IsSameRack(rack));
        if (index >= 0)
            SelectGroup(index);
    }


    void OnBatchBegin()
    {
        // Opened by the undo manager's changing event; the group/child handlers that fire during
        // the batch are collected until the matching end.
        list.StartUpdates();
    }

    void OnBatchEnd()
    {
        // Updates close before the selection is reconciled, so the selection is computed against
        // the final row layout of the batch.
        list.EndUpdates();
        list.UpdateSelectionToLastUpdate();
    }

    void OnActiveChanged(int index, bool active)
    {
        // Only activation moves the selection, and it waits until the pending update has been
        // applied; deactivation is ignored.
        if (active)
            SelectGroupAfterUpdate(index);
    }

    /// <summary>
    /// Persisted under the "columnLayout" key as a map from column key to width, read from and
    /// written to the header editor.
    /// </summary>
    [Configurable("columnLayout")]
    public Dictionary<string, double> ColumnLayout
    {
        get { return GetEditor().GetWidths(); }
        set { GetEditor().SetWidths(value); }
    }

    // Propagate item changes from the document into the underlying list view
    void OnItemAdded(int index, RoutableObject item)
    {
        // The document index is used unchanged as the group index, which holds because groups and
        // document objects share one order.
        InsertGroup(index);
    }

    void OnItemRemoved(int index, RoutableObject item)
    {
        RemoveGroup(index);
    }

    void OnItemMoved(int fromIndex, int toIndex)
    {
        MoveGroup(fromIndex, toIndex);
    }

    // Propagate route changes from the document into the underlying list view
    void OnChildInserted(RoutableObject parent, int index, Connection route)
    {
        // The event gives the parent object rather than its position, so its group index is found
        // by looking it up in the document's object list.
        int parentIndex = _target.GetObjects().IndexOf(parent);
        InsertChild(parentIndex, index);
    }

    void OnChildRemoved(RoutableObject parent, int index, Connection route)
    {
        int parentIndex = _target.GetObjects().IndexOf(parent);
        RemoveChild(parentIndex, index);
    }

    void OnChildMoved(RoutableObject parent, int fromIndex, int toIndex)
    {
        int parentIndex = _target.GetObjects().IndexOf(parent);
        MoveChild(parentIndex, fromIndex, toIndex);
    }

    /// <summary>
    /// Six columns. Name and Range are fixed width; the other four can be resized, and Value cannot
    /// be narrower than 100.
    /// </summary>
    static SegmentedBar.Segment[] CreateColumns()
    {
        return new SegmentedBar.Segment[]
        {
            new SegmentedBar.Segment { Key = "Name", Label = Localizer.Localize("Name"), Width = 150 },
            new SegmentedBar.Segment { Key = "Info", Label = Localizer.Localize("Info"), Width = 150, IsResizable = true },
            new SegmentedBar.Segment { Key = "Control", Label = Localizer.Localize("ParentControl"), Width = 180, IsResizable = true },
            new SegmentedBar.Segment { Key = "Value", Label = Localizer.Localize("ParentValue"), Width = 170, MinWidth = 100, IsResizable = true },
            new SegmentedBar.Segment { Key = "Range", Label = Localizer.Localize("Range"), Width = 160 },
            new SegmentedBar.Segment { Key = "Toggle", Label = Localizer.Localize("Toggle"), Width = 300, IsResizable = true },
        };
    }

    /// <summary>
    /// The index equal to the object count is the extra row from SourceCount and gets a
    /// LearnMenuView. Otherwise the view type is chosen by the object's runtime type, reusing a
    /// recycled view of that type when the list has one. The checks run in order, so an object
    /// matching several types gets the first match's view. Any other type throws
    /// InvalidOperationException.
    /// </summary>
    public override NavigableListRow GetItemView(int index)
    {
        if (index >= _target.GetObjects().Count)
        {
            return list.GetReusableView<LearnMenuView>() ?? new LearnMenuView();
        }

        RoutableObject item = _target.GetObjects()[index];
        if (item is PluginHost)
        {
            var r = list.GetReusableView<PluginEditorView>() ?? new PluginEditorView();
            r.SetPlugin((PluginHost)item);
            return r;
        }

        if (item is MediaPlayerRack)
        {
            var r = list.GetReusableView<TransportPanel>() ?? new TransportPanel();
            r.Bind((MediaPlayerRack)item);
            return r;
        }

        if (item is RackHost2)
        {
            var r = list.GetReusableView<RackView>() ?? new RackView();
            r.AttachRack((RackHost2)item);
            return r;
        }

        if (item is InputPorts)
        {
            var r = list.GetReusableView<TrackStripView>() ?? new TrackStripView();
            r.BindTrack((InputPorts)item);
            return r;
        }

        if (item is OutputPortsBlock)
        {
            var r = list.GetReusableView<BindingView>() ?? new BindingView();
            r.Bind((OutputPortsBlock)item);
            return r;
        }

        throw new InvalidOperationException();
    }

    public override NavigableListRow GetChildView(int index, int childIndex)
    {
        var item = _target.GetObjects()[index];
        // Child index equal to the route count is the extra row that GetChildCount adds with its
        // +1.
        if (childIndex == item.GetRoutes().Count)
        {
            // Trailing menu row
            var r = list.GetReusableView<PopupMenuView>() ?? new PopupMenuView();
            r.SetOwner(item);
            return r;
        }
        else
        {
            // Otherwise create a row for the route
            var route = item.GetRoutes()[childIndex];
            var r = list.GetReusableView<MidiRouteView>() ?? new MidiRouteView();
            r.SetRoute(route);
            return r;
        }
    }

    /// <summary>
    /// An object with 3 routes reports 4 children: routes 0 to 2, then the menu row at 3. The extra
    /// trailing row and OutputPortsBlock objects report 0, so neither has a menu row.
    /// </summary>
    public override int GetChildCount(int index)
    {
        if (index < _target.GetObjects().Count)
        {
            var item = _target.GetObjects()[index];

            // Hide children for some types
            if (item is OutputPortsBlock)
                return 0;

            // Return route count + 1 for the menu row
            return item.GetRoutes().Count + 1;
        }
        else
            return 0;
    }

    public override int SourceCount()
    {
        // One extra top-level row beyond the document's objects; none at all when no document is
        // set.
        if (_target != null)
            return _target.GetObjects().Count + 1;
        else
            return 0;
    }

    public override bool IsExpanded(int index)
    {
        // The extra trailing row is never expanded; the bounds check comes first so it is never
        // used as an index.
        return index < _target.GetObjects().Count && _target.GetObjects()[index].IsExpanded();
    }

    public override void SetExpanded(int index, bool expanded)
    {
        // Routed through SetItemExpanded, which may refuse to expand and refreshes the group only
        // on a real change.
        if (index < _target.GetObjects().Count)
            SetItemExpanded(_target.GetObjects()[index], expanded);
    }

    public override int RestoreFocusId(Type type)
    {
        // The type argument is ignored; one stored id serves every type.
        return ViewTypeID;
    }

    public override void SaveFocusId(Type type, int id)
    {
        ViewTypeID = id;
    }

    /// <summary>
    /// Starts at 6 and is replaced by each SaveFocusId call.
    /// </summary>
    int ViewTypeID = 6;


    [CommandState("edit.copy")]
    CommandState GetEditCopyState()
    {
        // Copy and cut share this test because cut runs the copy command before deleting.
        return GetCopyableSelection().Any() ? CommandState.Enabled : CommandState.Disabled;
    }

    [CommandState("edit.cut")]
    CommandState GetEditCutState()
    {
        return GetCopyableSelection().Any() ? CommandState.Enabled : CommandState.Disabled;
    }

    [CommandState("edit.paste")]
    CommandState GetEditPasteState()
    {
        return CanPaste() ? CommandState.Enabled : CommandState.Disabled;
    }

    [CommandState("edit.delete")]
    [CommandState("edit.deleteKeepConnections")]
    CommandState GetTreeDeleteState()
    {
        // One state method serves both delete commands, since they differ only in whether
        // connections are reconnected.
        return GetRemovableSelection().Any() ? CommandState.Enabled : CommandState.Disabled;
    }

    [CommandState("edit.midiFilters")]
    CommandState GetMidiFiltersState()
    {
        // GetSingleSelection gives null unless exactly one row object is selected, so
        // multi-selections are passed to the picker check as null.
        return ItemPickerDialog<FilterDocument>.HasAnyItem(GetSingleSelection()) ? CommandState.Enabled : CommandState.Disabled;
    }

    [CommandState("view.midiMonitor")]
    CommandState GetMidiMonitorState()
    {
        return ItemPickerDialog<ILogSource>.HasAnyItem(GetSingleSelection()) ? CommandState.Enabled : CommandState.Disabled;
    }


    [CommandState("edit.moveUp")]
    CommandState GetMoveUpState()
    {
        // The move states call HandleMove with dryRun set, so they apply exactly the bounds the
        // move commands enforce.
        return CanMoveUp() ? CommandState.Enabled : CommandState.Disabled;
    }

    [CommandState("edit.moveDown")]
    CommandState GetMoveDownState()
    {
        return CanMoveDown() ? CommandState.Enabled : CommandState.Disabled;
    }

    [CommandState("edit.rename")]
    CommandState GetRenameState()
    {
        // A dry run of HandleRename: it checks for a single renameable object without opening the
        // dialog.
        return CanRenameSelectedTreeItem() ? CommandState.Enabled : CommandState.Disabled;
    }

    // Returns true if all items in the list can be deleted.
    // Loaded racks are offered for saving first.
    public static bool CanDeleteSelection(IEnumerable<RoutableObject> list)
    {
        // Only rack hosts with a loaded rack are asked to confirm. The first refusal returns
        // false, and later racks are not asked. An empty list, or one without loaded racks,
        // returns true.
        foreach (var i in list.OfType<RackHost2>().Where(x => x.GetLoadedRack() != null))
        {
            if (!RackView.ConfirmSave(i.GetLoadedRack(), ItemActionKind.Delete))
            {
                return false;
            }
        }

        return true;
    }

    [Command("edit.cut")]
    void CutCommand()
    {
        // The delete runs with "actionSetDelete" as its command string. That string differs from
        // "edit.deleteKeepConnections", so reconnectChildren is true for a cut.
        CopyCommand();
        DeleteCommand("actionSetDelete");
    }


    [Command("edit.midiFilters")]
    void MidiFiltersCommand()
    {
        // A null pick opens no dialog.
        var info = ItemPickerDialog<FilterDocument>.PickItem(GetSingleSelection());
        if (info != null)
        {
            MidiFilterDialog.OpenFor(info);
        }
    }

    [Command("view.midiMonitor")]
    void MidiMonitorCommand()
    {
        // Same pattern as the filter command: a null pick opens nothing.
        var info = ItemPickerDialog<ILogSource>.PickItem(GetSingleSelection());
        if (info != null)
        {
            LogDialog.OpenOrFocus(info);
        }
    }

    /// <summary>
    /// childIndex -1 means the group row itself. The menu row (child index equal to route count)
    /// and the extra trailing row both give null.
    /// </summary>
    public object GetItemAt(int row, int childIndex)
    {
        // Get the target
        if (row >= _target.GetObjects().Count)
            return null;

        RoutableObject target = _target.GetObjects()[row];

        if (childIndex == -1)
            return target;
        else
        {
            if (childIndex == target.GetRoutes().Count)
                return null;

            return target.GetRoutes()[childIndex];
        }
    }

    public IEnumerable<object> GetSelectedObjects()
    {
        // Menu rows and the trailing row map to null and are dropped. Distinct removes repeats.
        // The query is lazy, so each enumeration reads the current selection again.
        return GetSelectedPositions().Select(GetRowFromPair).Where(x => x != null).Distinct();
    }

    public object GetSingleSelection()
    {
        var a = GetSelectedObjects();
        // Count and First each enumerate the lazy query, so the selection is read twice.
        if (a.Count() == 1)
            return a.First();

        return null;
    }

    public IEnumerable<object> GetRemovableSelection()
    {
        // Only these four types can be deleted from the tree; input ports and output blocks are
        // never part of the result.
        return GetSelectedObjects().Where(
            x => (x is PluginHost) || (x is Connection) || (x is MediaPlayerRack) || (x is RackHost2)
        );
    }

    /// <summary>
    /// With only routes selected, the routes are returned. With objects selected, routes whose
    /// parent is one of those objects are dropped. If any route remains, the result is empty, which
    /// disables copy and cut. Example: plugin A, A's route r and plugin B's route s: r is dropped,
    /// s remains, so nothing is returned. The result is either all routes or all objects, never a
    /// mix.
    /// </summary>
    public IEnumerable<object> GetCopyableSelection()
    {
        // Work out which items are selected, ignoring routes whose owner is already selected
        IEnumerable<RoutableObject> plugins = GetSelectedObjects().OfType<PluginHost>();
        IEnumerable<RoutableObject> players = GetSelectedObjects().OfType<MediaPlayerRack>();
        IEnumerable<RoutableObject> racks = GetSelectedObjects().OfType<RackHost2>();
        var items = plugins.Concat(players).Concat(racks).ToList();
        var routes = GetSelectedObjects().OfType<Connection>().ToList();

        if (items.Count == 0)
            return routes;
        else
        {
            routes.RemoveAll(r => items.Contains(r.GetParent()));
            if (routes.Count != 0)
                return Enumerable.Empty<object>();
            else
                return items;
        }
    }

    public bool CanPaste()
    {
        // Check for items
        if (DataBundle.QueryClipboardFormat("Action"))
            return true;

        // Check for routes
        if (DataBundle.QueryClipboardFormat("ChildAction"))
        {
            // Routes need an object row to paste into; the computed target is discarded here.
            RoutableObject parent;
            int index;
            if (TryGetPasteTarget(out parent, out index))
                return true;

            return false;
        }

        return false;
    }

    public int GetPasteIndex()
    {
        // Key is the group row, Value the child index within it.
        KeyValuePair<int, int> sel = CurrentPosition();
        // No current row: paste appends after the last object.
        if (sel.Key < 0)
            return _target.GetObjects().Count;

        // Rows 0 and 1 are raised to 2, so pasted objects never land before index 2. Example:
        // current row 1 gives 2; current row 5 gives 5.
        if (sel.Key < 2)
            return 2;

        return sel.Key;
    }

    public bool TryGetPasteTarget(out RoutableObject parent, out int index)
    {
        // Get the current selection
        KeyValuePair<int, int> sel = CurrentPosition();
        // Fails with no current row or with the extra trailing row selected, since neither has an
        // owning object.
        if (sel.Key < 0 || sel.Key >= _target.GetObjects().Count)
        {
            parent = null;
            index = -1;
            return false;
        }

        // It's the item
        parent = _target.GetObjects()[sel.Key];

        // If an item or its menu row is selected paste at the end
        if (sel.Value < 0 || sel.Value == parent.GetRoutes().Count)
            index = parent.GetRoutes().Count;
        else
            // Otherwise paste at the route
            index = sel.Value;

        return true;

    }

    [Command("edit.copy")]
    void CopyCommand()
    {
        // GetCopyableSelection never mixes objects and routes, so at most one of the two branches
        // below puts anything on the clipboard.
        var list = GetCopyableSelection().ToList();

        var items = list.OfType<RoutableObject>().ToList();
        if (items.Count > 0)
        {
            // Objects go through the document's CopyItems and are serialized as its result under
            // "Action"; routes are serialized directly under "ChildAction".
            var clipboardData = _target.CopyItems(items, false);

            var data = new DataBundle();
            data.Add("Action", Serializer.Serialize(clipboardData, SerializeOptions.None));
            data.SetClipboard();
            return;
        }

        var routes = list.OfType<Connection>().ToList();
        if (routes.Count > 0)
        {
            var data = new DataBundle();
            data.Add("ChildAction", Serializer.Serialize(routes, SerializeOptions.None));
            data.SetClipboard();
        }
    }

    [Command("edit.paste")]
    void PasteCommand()
    {
        IDataBundle data = DataBundle.FromClipboard();
        // "Action" is checked first, so when both formats are present only the objects are pasted.
        if (data.QueryFormat("Action"))
        {
            RackRouting set = Serializer.Deserialize<RackRouting>(data.GetData<string>("Action"), SerializeOptions.None);
            if (set == null)
                return;

            foreach (var i in set.Objects)
            {
                // Ids of the objects, their routes and the source routes are all zeroed before
                // PasteItems, the same reset the route branch applies below.
                i.UniqueId = 0;
                foreach (var j in i.GetRoutes())
                {
                    j.UniqueId = 0;
                }
                if (i is RackHost2)
                    ((RackHost2)i).SetPrimaryView(false);
            }

            foreach (var i in set.SourceRoutes)
            {
                i.Route.UniqueId = 0;
            }

            _target.PasteItems(set, GetPasteIndex());
            AppHost.Shell.Activate();

        }
        else if (data.QueryFormat("ChildAction"))
        {
            RoutableObject parent;
            int index;
            // When no paste target exists, nothing is read from the clipboard.
            if (!TryGetPasteTarget(out parent, out index))
                return;

            var routes = Serializer.Deserialize<Connection[]>(data.GetData<string>("ChildAction"), SerializeOptions.None);
            if (routes == null)
                return;

            // Ensure pasted routes get new ids
            foreach (var i in routes)
            {
                i.UniqueId = 0;
            }

            // Paste the routes
            _target.GetUndoManager().BeginBatch(Localizer.Localize("CommandPaste"));
            foreach (var i in routes)
            {
                // The post-increment keeps clipboard order: three routes pasted at index 2 go to
                // 2, 3 and 4.
                _target.MoveRoute(parent, i, index++);
            }
            _target.GetUndoManager().EndBatch();
        }
    }



    /// <summary>
    /// The command string picks the mode: only "edit.deleteKeepConnections" turns reconnectChildren
    /// off; any other string, including the one cut passes, leaves it on.
    /// </summary>
    [Command("edit.delete")]
    [Command("edit.deleteKeepConnections")]
    void DeleteCommand(string command)
    {
        // Get the selected items
        var selectedActions = GetRemovableSelection().ToList();

        var selectedItems = selectedActions.OfType<RoutableObject>();

        // Check if any can't be deleted
        if (!CanDeleteSelection(selectedItems))
        {
            return;
        }

        // Perform deletion
        _target.GetUndoManager().BeginBatch(Localizer.Localize("CommandDelete"));
        bool reconnectChildren = command != "edit.deleteKeepConnections";

        if (selectedItems.Any())
        {
             // Objects are passed to RemoveItems by their current index in the document.
             _target.RemoveItems(selectedItems.Select(x => _target.GetObjects().IndexOf(x)), reconnectChildren);
        }

        // Routes are removed one by one only when their parent is non-null and is not among the
        // objects selected for deletion.
        foreach (var i in selectedActions.OfType<Connection>().Where(x => x.GetParent() != null && !selectedItems.Contains(x.GetParent())))
        {
            _target.RemoveRoute(i);
        }

        _target.GetUndoManager().EndBatch();
    }


    
    public void SetItemExpanded(RoutableObject item, bool expanded)
    {
        var rack = item as RackHost2;
        // A rack host with no rack content is always forced collapsed, even when expansion is
        // requested.
        if(rack != null && !rack.HasRackContent())
            expanded = false;

        // No change means no refresh and no call on the object.
        if (item.IsExpanded() == expanded)
            return;

        item.SetExpanded(expanded);
        RefreshGroupState(_target.GetObjects().IndexOf(item));
    }

    protected override void OnSelectionChanged()
    {
        base.OnSelectionChanged();
    }

    // Move the selected item or route up/down one place or return false if not possible
    bool HandleMove(int amount, bool dryRun)
    {
        var target = GetSingleSelection();
        var item = target as RoutableObject;
        if (item != null)
        {
            // Objects that refuse to move fail before any index is computed.
            if (!item.CanBeMoved())
                return false;

            var index = _target.GetObjects().IndexOf(item);

            if (index + amount >= 2 && index + amount < _target.GetObjects().Count)
            {
                if(!dryRun)
                    _target.MoveItem(index, index + amount);
                return true;
            }
        }
        else
        {
            var route = target as Connection;
            if (route != null)
            {
                // Example: a route at index 0 cannot move up (-1 is below 0), and the last route
                // cannot move down.
                var index = route.GetParent().GetRoutes().IndexOf(route);

                if (index + amount >= 0 && index + amount < route.GetParent().GetRoutes().Count)
                {
                    if (!dryRun)
                        _target.SetRouteIndex(route.GetParent(), index, index + amount);
                    return true;
                }
            }
        }

        return false;
    }

    bool CanMoveUp()
    {
        return HandleMove(-1, true);
    }

    bool CanMoveDown()
    {
        return HandleMove(1, true);
    }

    [Command("edit.moveUp")]
    void MoveUpCommand()
    {
        HandleMove(-1, false);
    }

    [Command("edit.moveDown")]
    void MoveDownCommand()
    {
        HandleMove(1, false);
    }

    bool HandleRename(bool dryRun)
    {
        // Needs exactly one selected object that allows renaming; routes and multi-selections
        // fail.
        RoutableObject target = GetSingleSelection() as RoutableObject;
        if (target == null || !target.CanBeRenamed())
            return false;

        if (!dryRun)
        {
            var dlg=new TextPromptDialog(Localizer.Localize("ChangeActionName"), target.ReadName(),
                delegate(string v)
                {
                    // The dialog is given a callback that passes the object's kind and each
                    // entered text to the document's EnsureUniqueKey.
                    _target.EnsureUniqueKey(target.GetKind(), v);
                }
                );
            // The rename happens only when the dialog returns true; the method returns true either
            // way, which keeps the command state enabled.
            if (dlg.DoModal())
            {
                _target.RenameItem(target, dlg.GetEnteredText());
            }
        }

        return true;
    }

    bool CanRenameSelectedTreeItem()
    {
        return HandleRename(true);
    }

    [Command("edit.rename")]
    void RenameTreeItem()
    {
        HandleRename(false);
    }

    [Command("view.expandAll")]
    void ExpandAll()
    {
        // Rack hosts without content stay collapsed, because SetItemExpanded forces them closed.
        EnumerableExtensions2.ForEach(_target.GetObjects(), ExpandItem);
        list.EnsureItemVisible(list.CurrentItem, 0);
    }

    [Command("view.collapseAll")]
    void CollapseAll()
    {
        // The current row is reselected before the collapse, while the child rows still exist.
        ReselectCurrent();
        EnumerableExtensions2.ForEach(_target.GetObjects(), x => SetItemExpanded(x, false));
        list.EnsureItemVisible(list.CurrentItem, 0);
    }

    [Command("state.allRacksSetReset")]
    [Command("state.allRacksClearReset")]
    void AllRacksSetResetCommand(string command)
    {
        // Any command string other than the set command, including the clear command, passes
        // false.
        bool set = command == "state.allRacksSetReset";
        _target.SetAllRoutesEnabled(set);
    }

    /// <summary>
    /// Turns flat list positions into objects or routes. Positions that do not resolve, the extra
    /// trailing row and menu rows are skipped. It is a lazy iterator and yields nothing when no
    /// document is set.
    /// </summary>
    IEnumerable<object> GetItemsAtRows(IEnumerable<int> rows)
    {
        if (_target == null)
            yield break;

        foreach (var position in rows)
        {
            int row;
            int child;
            if (!TryGetPosition(position, out row, out child) || row >= _target.GetObjects().Count)
                continue;

            var item = _target.GetObjects()[row];
            if (child < 0)
            {
                yield return item;
                continue;
            }

            if (child >= item.GetRoutes().Count)
                continue;

            yield return item.GetRoutes()[child];
        }
    }

    IEnumerable<object> GetMoveActions(IEnumerable<int> rows)
    {
        var list = GetItemsAtRows(rows).ToList();
        // If any object is among the rows, selected routes are ignored and only objects whose kind
        // is at least Plugin are kept; the result may then be empty.
        if (list.Any(x => x is RoutableObject))
        {
            return list.OfType<RoutableObject>().Where(x => x.GetKind() >= Cantabile.Racks.RoutableObjectKind.Plugin);
        }

        if (list.Any(x => x is Connection))
        {
            var routes = list.OfType<Connection>();
            // Routes can be dragged only when all come from one parent; any other mix returns
            // null, which means no move.
            if (routes.GroupBy(x => x.GetParent()).Count() == 1)
                return routes;
        }

        return null;
    }

    bool IListProviderWithMoveSupport.CanMove(IEnumerable<int> rows)
    {
        return GetMoveActions(rows) != null;
    }

    bool IListProviderWithMoveSupport.CanMove(IEnumerable<int> rows, ref int insertPosition)
    {
        var actions = GetMoveActions(rows);
        if (actions == null || !actions.Any())
            return false;

        // Dragging routes of a single item?
        if (actions.First() is Connection)
        {
            // Routes are clamped between the flat position of their parent's first route and that
            // of its menu row, so they cannot be dropped into another object.
            Connection child = (Connection)actions.First();
            var parentItem = child.GetParent();
            var parentItemIndex = _target.GetObjects().IndexOf(parentItem);

            int childMin = GetFlatIndex(parentItemIndex, 0);
            int childMax = GetFlatIndex(parentItemIndex, parentItem.GetRoutes().Count);
            if (insertPosition < childMin)
                insertPosition = childMin;
            if (insertPosition >= childMax)
                insertPosition = childMax;

            // Valid
            return true;
        }

        if (actions.First() is RoutableObject)
        {
            // Dragging an item, allow the position
            int tmp;
            int row;
            // A position that does not resolve counts as the end of the list when positive and is
            // refused otherwise.
            if (!TryGetPosition(insertPosition, out row, out tmp))
            {
                if (insertPosition > 0)
                    row = _target.GetObjects().Count;
                else
                    return false;
            }

            // Constrain to valid range
            if (row < 2)
                row = 2;
            if (row >= _target.GetObjects().Count)
                row = _target.GetObjects().Count;

            // Convert back to a row index
            insertPosition = GetFlatIndex(row, -1);

            // Accept it
            return true;
        }

        // Invalid
        return false;
    }


    /// <summary>
    /// Applies the drop found by CanMove, moving the rows one at a time. Several moves are grouped
    /// in one undo batch; a single move gets none.
    /// </summary>
    void IListProviderWithMoveSupport.Move(IEnumerable<int> rows, int toPosition)
    {
        var actions = GetMoveActions(rows);
        if (actions == null || !actions.Any())
            return;

        if (actions.First() is Connection)
        {
            // Dragging one or more routes
            var parentItem = ((Connection)actions.First()).GetParent();

            // Absolute position
            int row, child2;
            if (!TryGetPosition(toPosition, out row, out child2))
                return;

            if (actions.Count() > 1)
                _target.GetUndoManager().BeginBatch(Localizer.Localize("CommandMoveChildActions"));

            foreach (Connection o in actions)
            {
                int fromIndex = parentItem.GetRoutes().IndexOf(o);
                int q = child2;
                // The target drops by one when moving downward, to account for the removed source.
                // Example: routes at 0 and 1 dropped at child 4: the first moves 0 to 3, child2
                // stays 4, and the second, now at 0, also moves 0 to 3.
                if (q > fromIndex)
                    q--;
                _target.SetRouteIndex(parentItem, fromIndex, q);
                // For upward moves the target advances so the next route lands after the one just
                // placed. Example: routes at 2 and 3 dropped at 0 move 2 to 0 and then 3 to 1.
                if (fromIndex >= q)
                    child2++;
            }

            if (actions.Count() > 1)
                _target.GetUndoManager().EndBatch();

            return;
        }


        if (actions.First() is RoutableObject)
        {
            // Dragging one or more items
            int row;
            int child;
            if (!TryGetPosition(toPosition, out row, out child))
                return;

            // Constrain to valid range
            if (row < 2)
                row = 2;

            if (actions.Count() > 1)
                _target.GetUndoManager().BeginBatch(Localizer.Localize("CommandMoveActions"));

            // Move it
            foreach (RoutableObject a in actions)
            {
                int fromIndex = _target.GetObjects().IndexOf(a);
                int toIndex = row;
                // Same shift rules as for routes: a downward move decrements the target, and an
                // upward move advances row so dragged objects keep their relative order.
                if (toIndex > fromIndex)
                    toIndex--;
                _target.MoveItem(fromIndex, toIndex);
                if (fromIndex >= toIndex)
                    row++;
            }

            if (actions.Count() > 1)
                _target.GetUndoManager().EndBatch();
        }
    }


    public override void OnContextMenu(PointerKind kind, View v, Vector? position)
    {
        // If the plugins menu handles it, don't open another menu
        if (PluginsMenuItem.ShowMenu(this, kind, v, position))
        {
            return;
        }

        // Create the menu
        var m = new Menu(null)
        {
            InitItems = new MenuBase[] {
                new MenuItem(Localizer.Localize("CommandAddMidiFilter"), "actionSetAddMidiFilter"),
                new MenuItem(Localizer.Localize("CommandAddMidiMonitor"), "actionSetAddMidiMonitor"),
                new MenuItem(Localizer.Localize("CommandPaste"), "actionSetDuplicate"),
                new MenuItem(Localizer.Localize("CommandDelete"), "actionSetDelete")
            }
        };

        // Selected color targets other than MIDI routes get one extra item after a separator.
        var contents = GetSelectedObjects().Where(x => !(x is MidiRoute)).OfType<ColorTarget>();
        if (contents.Any())
        {
            //add sep
            m.Items.Add(new MenuSeparator());
            m.Items.Add(new CommandMenuItem(new TrackGroup(contents), null, false, null));
        }

        // If no position, get it from the selected row
        if (position == null && list.CurrentItem != -1)
        {
            // Get selected item bounds
            var wr = list.ListLayout.GetItemRect(list.CurrentItem);

            // Move to center of selected item
            position = new Vector(120, ((ScrollView)list).ContentView.ConvertCoordsTo(this, wr.Center).Y);
        }

        TrackPopupMenu(m, position ?? new Vector(5, 5), kind);
    }

    /// <summary>
    /// Adapts a (row, child) selection pair to GetItemAt so it can be used as a method group.
    /// </summary>
    object GetRowFromPair(KeyValuePair<int, int> x)
    {
        return GetItemAt(x.Key, x.Value);
    }

    /// <summary>
    /// Method-group form of SetItemExpanded(item, true), used by ExpandAll.
    /// </summary>
    void ExpandItem(RoutableObject item)
    {
        SetItemExpanded(item, true);
    }

}
