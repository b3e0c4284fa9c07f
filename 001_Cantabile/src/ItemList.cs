using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile.Racks;

/// <summary>
/// The bindings of a rack or song, kept in groups (PlaylistItem). There is always at least one
/// group: the first is the default group that takes bindings added without one. Edits go through
/// the document's undo stack; the groups and bindings report their changes through the events.
/// Bindings are bound while the rack's routes are resolved and unbound when it saves its state.
/// </summary>
public sealed class ItemList
{
    readonly ObservableList2<PlaylistItem> _groups = new ObservableList2<PlaylistItem>();
    RackDocument _document;
    ScreenStack<RackDocument> _undoManager;
    int _nextGroupId = 1;
    int _nextBindingId = 1;
    int _priority;
    bool _active;

    event Action<ItemList, int, PlaylistItem> GroupInserted;
    event Action<ItemList, int, PlaylistItem> GroupRemoved;
    event Action<ItemList, int, int> GroupMoved;
    event Action<int, bool> GroupChanged;
    event Action<ItemList, PlaylistItem, int, ParameterBinding> BindingInserted;
    event Action<ItemList, PlaylistItem, int, ParameterBinding> BindingRemoved;
    event Action<ItemList, PlaylistItem, int, int> BindingMoved;

    public ItemList()
    {
        _groups.BeforeInsert = (index, group) => IndexAllocator.FindFreeIndex(ref group.UniqueId, ref _nextGroupId, _groups.Select(x => x.UniqueId));
        _groups.AfterInsert = (index, group) =>
        {
            group.SetOwner(this);
            if (_active)
                group.GetItems().ToList().ForEach(b => b.BindAndNotify());
            GroupInserted?.Invoke(this, index, group);
            SetModified(false);
        };
        _groups.AfterRemove = (index, group) =>
        {
            if (_active)
                group.GetItems().ToList().ForEach(b => b.UnbindAndNotify());
            group.SetOwner(null);
            GroupRemoved?.Invoke(this, index, group);
            SetModified(false);
        };
        _groups.Moved = (from, to) =>
        {
            GroupMoved?.Invoke(this, from, to);
            SetModified(false);
        };
        _groups.AddItem(new PlaylistItem(string.Empty));
    }

    #region Owner

    public RackDocument GetDocument() => _document;
    public void SetOwner(RackDocument document) => _document = document;
    public ScreenStack<RackDocument> GetUndoManager() => _undoManager;
    public void SetUndoManager(ScreenStack<RackDocument> undoManager) => _undoManager = undoManager;

    // Order in which the racks' bindings see MIDI (the background rack is highest)
    public void SetPriority(int priority) => _priority = priority;

    public void SetModified(bool modified) => _document?.MarkModified(modified, ModifySource.BindingContext);
    public void RequestSave(bool modified) => SetModified(modified);

    #endregion

    #region Groups

    public ObservableList2<PlaylistItem> GetGroups() => _groups;
    public ObservableList2<PlaylistItem> GetItems() => _groups;
    public ObservableList2<PlaylistItem> GetChildren() => _groups;
    public IEnumerable<PlaylistItem> GetAssignments() => _groups;
    public IEnumerable<PlaylistItem> GetBindingGroups() => _groups;

    // Replaces all groups (loading); a list without groups keeps an empty default group
    // (bindings are saved flat before their groups, each naming its group by "groupId": they move into that group)
    public void SetBindingGroups(IEnumerable<PlaylistItem> groups)
    {
        var loaded = GetBindings().ToList();
        var list = groups?.ToList() ?? new List<PlaylistItem>();
        var byId = list.GroupBy(g => g.UniqueId).ToDictionary(g => g.Key, g => g.First());
        _groups.Clear();
        _groups.AddRange(list);
        if (_groups.Count == 0)
            _groups.AddItem(new PlaylistItem(string.Empty));
        foreach (var binding in loaded)
            (byId.TryGetValue(binding.groupNumber, out var group) ? group : _groups[0]).AddItem(binding);
    }

    public PlaylistItem GetDefaultGroup()
    {
        if (_groups.Count == 0)
            _groups.AddItem(new PlaylistItem(string.Empty));
        return _groups[0];
    }


    public void InsertGroup(int index, PlaylistItem group)
    {
        Do(new InsertItemAction2(this, index < 0 ? _groups.Count : index, group));
    }

    public void Insert(int index, PlaylistItem group) => InsertGroup(index, group);

    public void RemoveGroup(PlaylistItem group)
    {
        if (_groups.Contains(group))
            Do(new InsertChildUndo(group));
    }

    // Moves a group one step at a time, each step undoable
    public void MoveGroup(int from, int to)
    {
        while (from != to)
        {
            int next = from < to ? from + 1 : from - 1;
            Do(new SwapItemsCommand(this, from, next));
            from = next;
        }
    }

    public void RenameStrip(PlaylistItem group, string name)
    {
        if (group.GetName() != name)
            Do(new ValueToggleAction(this, group, name));
    }

    // Selects a group in the views
    public void SelectIndex(int index, bool select) => GroupChanged?.Invoke(index, select);
    public void SetSelectedItem(int index, bool select) => SelectIndex(index, select);
    public void SetSelectedIndex(int index) => SelectIndex(index, true);

    public void SelectBinding(ParameterBinding binding)
    {
        int index = _groups.IndexOf(binding.GetOwner());
        if (index >= 0)
            SelectIndex(index, true);
    }

    #endregion

    #region Bindings

    // All bindings, group by group
    public IEnumerable<ParameterBinding> GetBindings() => _groups.SelectMany(g => g.GetItems());

    // Bindings saved without groups (older files) go to the default group
    public void SetBindings(IEnumerable<ParameterBinding> bindings)
    {
        if (bindings == null)
            return;
        var group = GetDefaultGroup();
        foreach (var binding in bindings)
            group.AddItem(binding);
    }

    public void InsertBinding(PlaylistItem group, int index, ParameterBinding binding)
    {
        group = group ?? GetDefaultGroup();
        Do(new ItemChangeRelay(group, index < 0 ? group.GetItemCount() : index, binding));
    }

    public void AddBinding(PlaylistItem group, int index, ParameterBinding binding) => InsertBinding(group, index, binding);

    public void RemoveBinding(ParameterBinding binding)
    {
        var group = binding.GetOwner();
        if (group != null)
            Do(new IndexedSlotBinding(group, group.IndexOfItem(binding)));
    }

    public void MoveBinding(PlaylistItem group, int from, int to)
    {
        if (from != to)
            Do(new TransferScreen(group[from], group, to));
    }

    /// <summary>
    /// Moves the bindings, in order, into a group at an index (-1 appends), as one undo step.
    /// </summary>
    public void MoveBindings(IEnumerable<ParameterBinding> bindings, PlaylistItem group, int index)
    {
        // Named like the single move step
        Batch(StringTable2.cca(-1952129688), () =>
        {
            foreach (var binding in bindings.ToList())
            {
                int to = index < 0 ? group.GetItemCount() : index++;
                // The binding is removed before it is inserted, which shifts later places in its
                // own group
                if (binding.GetOwner() == group)
                {
                    int from = group.IndexOfItem(binding);
                    if (index < 0 || from < to)
                        to--;
                }
                Do(new TransferScreen(binding, group, to));
            }
        });
    }

    public void AssignBindings(IEnumerable<ParameterBinding> bindings, PlaylistItem group, int index) => MoveBindings(bindings, group, index);

    // Removes the bindings whose source or target is the named object
    public void RemoveAssignments(string name)
    {
        var bindings = GetBindings().Where(b => b.GetSourceObject() == name || b.GetTargetObject() == name).ToList();
        if (bindings.Count > 0)
            Batch(StringTable2.Lookup(-1951938973), () => bindings.ForEach(RemoveBinding));
    }

    /// <summary>
    /// Points the bindings that refer to an object at its new name. The returned token undoes it.
    /// </summary>
    public object RenameBinding(string oldName, string newName)
    {
        var renamed = new List<KeyValuePair<ParameterBinding, bool>>();
        if (string.IsNullOrEmpty(oldName) || oldName == newName)
            return renamed;

        foreach (var binding in GetBindings())
        {
            if (binding.GetSourceObject() == oldName)
            {
                binding.SetSourceObject(newName);
                renamed.Add(new KeyValuePair<ParameterBinding, bool>(binding, true));
            }
            if (binding.GetTargetObject() == oldName)
            {
                binding.SetTargetObject(newName);
                renamed.Add(new KeyValuePair<ParameterBinding, bool>(binding, false));
            }
        }
        return new RenameToken { OldName = oldName, Bindings = renamed };
    }

    public void UndoRename(object token)
    {
        var rename = token as RenameToken;
        if (rename == null)
            return;
        foreach (var entry in rename.Bindings)
        {
            if (entry.Value)
                entry.Key.SetSourceObject(rename.OldName);
            else
                entry.Key.SetTargetObject(rename.OldName);
        }
    }

    public void RestoreBinding(object token) => UndoRename(token);

    sealed class RenameToken
    {
        public string OldName;
        public List<KeyValuePair<ParameterBinding, bool>> Bindings;
    }

    /// <summary>
    /// Sends an event (e.g. a song or rack being loaded) to the bindings listening for it, in
    /// order; the delays of earlier bindings push back later ones.
    /// </summary>
    public void DispatchEvent(string name, int value1, int value2)
    {
        uint sequence = 0;
        foreach (var binding in GetBindings().ToList())
            binding.TryRouteMidi(name, value1, value2, ref sequence);
    }

    // A MIDI source was added or loaded: bindings waiting for it are bound again
    public void AddSource(BindingSource source)
    {
        if (_active)
            RebindAll();
    }

    #endregion

    #region Activation

    public void ResolveRoutes()
    {
        _active = true;
        foreach (var binding in GetBindings().ToList())
            binding.BindAndNotify();
    }

    public void PrepareForSave()
    {
        _active = false;
        foreach (var binding in GetBindings().ToList())
            binding.UnbindAndNotify();
    }

    public void OnFileOpened() => RebindAll();
    public void OnFileClosed() => RebindAll();

    public void RebindAll()
    {
        foreach (var binding in GetBindings().ToList())
            binding.RebindIfBound();
    }

    #endregion

    #region Notifications from the groups

    internal void OnItemInserting(PlaylistItem group, int index, ParameterBinding binding)
    {
        IndexAllocator.FindFreeIndex(ref binding.uniqueId, ref _nextBindingId, GetBindings().Select(b => b.uniqueId));
    }

    internal void OnItemInserted(PlaylistItem group, int index, ParameterBinding binding)
    {
        if (_active)
            binding.BindAndNotify();
        BindingInserted?.Invoke(this, group, index, binding);
        SetModified(false);
    }

    internal void OnItemRemoved(PlaylistItem group, int index, ParameterBinding binding)
    {
        if (_active)
            binding.UnbindAndNotify();
        BindingRemoved?.Invoke(this, group, index, binding);
        SetModified(false);
    }

    internal void OnItemMoved(PlaylistItem group, int from, int to)
    {
        BindingMoved?.Invoke(this, group, from, to);
        SetModified(false);
    }

    public void AddGroupInsertedHandler(Action<ItemList, int, PlaylistItem> handler) => GroupInserted += handler;
    public void RemoveGroupInsertedHandler(Action<ItemList, int, PlaylistItem> handler) => GroupInserted -= handler;
    public void AddGroupRemovedHandler(Action<ItemList, int, PlaylistItem> handler) => GroupRemoved += handler;
    public void RemoveGroupRemovedHandler(Action<ItemList, int, PlaylistItem> handler) => GroupRemoved -= handler;
    public void AddGroupMovedHandler(Action<ItemList, int, int> handler) => GroupMoved += handler;
    public void RemoveGroupMovedHandler(Action<ItemList, int, int> handler) => GroupMoved -= handler;
    public void AddGroupChangedHandler(Action<int, bool> handler) => GroupChanged += handler;
    public void RemoveGroupChangedHandler(Action<int, bool> handler) => GroupChanged -= handler;
    public void AddBindingInsertedHandler(Action<ItemList, PlaylistItem, int, ParameterBinding> handler) => BindingInserted += handler;
    public void RemoveBindingInsertedHandler(Action<ItemList, PlaylistItem, int, ParameterBinding> handler) => BindingInserted -= handler;
    public void AddBindingRemovedHandler(Action<ItemList, PlaylistItem, int, ParameterBinding> handler) => BindingRemoved += handler;
    public void RemoveBindingRemovedHandler(Action<ItemList, PlaylistItem, int, ParameterBinding> handler) => BindingRemoved -= handler;
    public void AddBindingMovedHandler(Action<ItemList, PlaylistItem, int, int> handler) => BindingMoved += handler;
    public void RemoveBindingMovedHandler(Action<ItemList, PlaylistItem, int, int> handler) => BindingMoved -= handler;

    #endregion

    #region Undo

    // Runs an edit through the undo stack, or directly when there is none (e.g. while loading)
    void Do(ReversibleAction<RackDocument> action)
    {
        if (_undoManager != null && _document != null)
            _undoManager.ShowScreen(_document, action);
        else
            action.Apply(_document);
    }

    void Batch(string name, Action edits)
    {
        if (_undoManager == null)
        {
            edits();
            return;
        }
        _undoManager.BeginBatch(Localizer.Localize(name));
        try
        {
            edits();
        }
        finally
        {
            _undoManager.EndBatch();
        }
    }

    #endregion

    // Older files keep the groups inside a "midiAssignments" object
    [Configurable("bindings")]
    IEnumerable<ParameterBinding> JsonBindings
    {
        get { return null; }
        set { SetBindings(value); }
    }

    [Configurable("bindingGroups")]
    IEnumerable<PlaylistItem> JsonBindingGroups
    {
        get { return null; }
        set { SetBindingGroups(value); }
    }
}
