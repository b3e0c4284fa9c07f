/*
 * Holds one playlist entry: a name, expanded and enabled flags, a slot color, user notes and an
 * observable list of ParameterBinding objects. Hooks on that list forward each insert, remove and
 * move to the owning ItemList when one is set, and raise the changed handlers. The enabled, color
 * and notes setters go through MarkModified, which raises changed and then passes a modified flag
 * to the owner; that flag is read from the state store's behaviour flags. The IStateful members
 * save, load and merge the same three fields, with load and merge gated by flag bits 1, 2 and 4,
 * the indexes GetBehaviourSettings lists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cantabile;

public sealed class PlaylistItem : IStatefulObject, IStateful<PlaylistItem.PlaylistItemState>, ColorTarget
{
    /// <summary>
    /// Multicast handler run by OnChanged; it is only replaced through the compare-exchange loops
    /// in AddChangedHandler and RemoveChangedHandler.
    /// </summary>
    Action changed;

    [Configurable("name")]
    string name;

    [Configurable("expanded")]
    bool expanded;

    [Configurable("slotColor")]
    BasicColor slotColor;

    [Configurable("userNotes")]
    string userNotes;

    Action<bool> modifiedChanged;

    /// <summary>
    /// Set only through SetOwner and may be null; most members reach it through ?. so an unowned
    /// item skips owner notification.
    /// </summary>
    ItemList owner;

    [Configurable("stateManager", IsRequired = true)]
    ObjectStateStore<PlaylistItemState> stateManager;

    [Configurable("uniqueID")]
    public int UniqueId;

    /// <summary>
    /// The callbacks on this list are wired in the constructor, so every change made through the
    /// item's list methods reaches the owner hooks below.
    /// </summary>
    ObservableList2<ParameterBinding> items = new ObservableList2<ParameterBinding>();

    [Configurable("enabled")]
    bool enabled = true;

    public PlaylistItem()
    {
        items.BeforeInsert = OnBeforeInsert;
        // The binding is given this item as owner before the item list hears about the insert, and
        // changed fires last.
        items.AfterInsert = (index, binding) =>
        {
            binding.SetOwner(this);
            GetOwner()?.OnItemInserted(this, index, binding);
            OnChanged();
        };
        items.AfterRemove = OnAfterRemove;
        items.Moved = OnMoved;
        stateManager = new ObjectStateStore<PlaylistItemState>(this, 0, 7);
    }

    public PlaylistItem(string strName) : this()
    {
        name = strName;
        // A named item starts expanded; the parameterless constructor leaves expanded at its
        // default of false.
        expanded = true;
    }

    public void AddChangedHandler(Action handler)
    {
        // Combines the handler into the value just read, then swaps it in only if the field still
        // holds that value; if another thread changed it meanwhile, CompareExchange returns the
        // newer value and the loop retries from it.
        Action current = changed;
        Action previous;
        do
        {
            previous = current;
            current = Interlocked.CompareExchange(ref changed, (Action)Delegate.Combine(previous, handler), previous);
        } while (current != previous);
    }

    /// <summary>
    /// Same retry loop as AddChangedHandler; Delegate.Remove returns the list unchanged when the
    /// handler is not in it.
    /// </summary>
    public void RemoveChangedHandler(Action handler)
    {
        Action current = changed;
        Action previous;
        do
        {
            previous = current;
            current = Interlocked.CompareExchange(ref changed, (Action)Delegate.Remove(previous, handler), previous);
        } while (current != previous);
    }

    public void OnChanged()
    {
        changed?.Invoke();
    }

    public void NotifyModifiedChanged(bool modified)
    {
        GetOwner()?.SetModified(modified);
    }

    /// <summary>
    /// Always raises changed first, then hands the modified flag to the owner, if any.
    /// </summary>
    public void MarkModified(bool modified)
    {
        OnChanged();
        NotifyModifiedChanged(modified);
    }

    public string GetName()
    {
        return name;
    }

    public void SetName(string value)
    {
        name = value;
        // Always passes false and does not compare with the old name, so setting the same name
        // still raises changed.
        MarkModified(false);
    }

    public bool GetExpanded()
    {
        return expanded;
    }

    public void SetExpanded(bool value)
    {
        // Expanding or collapsing only raises changed; it never reports a modification to the
        // owner.
        if (expanded != value)
        {
            expanded = value;
            OnChanged();
        }
    }

    public bool GetEnabled()
    {
        return enabled;
    }

    public void SetEnabled(bool value)
    {
        // Returning early here also skips rebinding every binding when nothing changed.
        if (enabled == value)
            return;

        enabled = value;
        // Behaviour flag 1 decides the modified value; each binding then rebinds so it picks up
        // the new enabled state.
        MarkModified(stateManager.GetBehaviourFlag(1));
        foreach (var binding in items)
        {
            binding.Rebind();
        }
    }

    public BasicColor GetSlotColor()
    {
        return slotColor;
    }

    public void SetSlotColor(BasicColor value)
    {
        slotColor = value;
        MarkModified(stateManager.GetBehaviourFlag(4));
    }

    public string GetUserNotes()
    {
        return userNotes;
    }

    public void SetUserNotes(string value)
    {
        userNotes = value;
        // Unlike the enabled and color setters, notes read the external behaviour flag, with bit
        // 2.
        MarkModified(stateManager.GetExternalBehaviourFlag(2));
    }

    internal void RaiseModifiedChanged()
    {
        // Always reports true to the modified handlers.
        modifiedChanged?.Invoke(true);
    }

    public void AddModifiedHandler(Action<bool> handler)
    {
        Action<bool> current = modifiedChanged;
        Action<bool> previous;
        do
        {
            previous = current;
            current = Interlocked.CompareExchange(ref modifiedChanged, (Action<bool>)Delegate.Combine(previous, handler), previous);
        } while (current != previous);
    }

    public void RemoveModifiedHandler(Action<bool> handler)
    {
        Action<bool> current = modifiedChanged;
        Action<bool> previous;
        do
        {
            previous = current;
            current = Interlocked.CompareExchange(ref modifiedChanged, (Action<bool>)Delegate.Remove(previous, handler), previous);
        } while (current != previous);
    }

    public ItemList GetOwner()
    {
        return owner;
    }

    public void SetOwner(ItemList value)
    {
        owner = value;
    }

    void OnBeforeInsert(int index, ParameterBinding binding)
    {
        // Runs before the binding enters the list, so the owner sees the index it is about to
        // take.
        GetOwner()?.OnItemInserting(this, index, binding);
    }

    void OnAfterRemove(int index, ParameterBinding binding)
    {
        // The owner is told while the binding still names this item as owner; only afterwards is
        // it detached.
        GetOwner()?.OnItemRemoved(this, index, binding);
        binding.SetOwner(null);
        OnChanged();
    }

    void OnMoved(int from, int to)
    {
        GetOwner()?.OnItemMoved(this, from, to);
    }

    public IEnumerable<ParameterBinding> GetItems()
    {
        return items;
    }

    public void AddItem(ParameterBinding binding)
    {
        items.AddItem(binding);
    }

    public int GetItemCount()
    {
        return items.Count;
    }

    public int IndexOfItem(ParameterBinding binding)
    {
        return items.IndexOf(binding);
    }

    public void InsertItem(int index, ParameterBinding binding)
    {
        items.Insert(index, binding);
    }

    public void RemoveItemAt(int index)
    {
        items.RemoveAt(index);
    }

    public ParameterBinding this[int index]
    {
        get { return items[index]; }
    }

    public void MoveItem(int from, int to)
    {
        items.Move(from, to);
    }

    public string GetStateTitle()
    {
        return string.Format(StringTable2.Get(-1952087640), UniqueId);
    }

    string IStatefulObject.GetObjectKindName()
    {
        return Localizer.Localize(StringTable2.Get(-1952087029));
    }

    IStateManager IStatefulObject.GetStateManager()
    {
        return stateManager;
    }

    RackDocument IStatefulObject.GetDocument()
    {
        return GetOwner()?.GetDocument();
    }

    string IStateful<PlaylistItemState>.ObjectKindName => "song file";

    BasicColor ColorTarget.Color
    {
        get => GetSlotColor();
        set => SetSlotColor(value);
    }

    /// <summary>
    /// An unowned item offers no behaviour settings; an owned one offers three, indexed 1, 2 and 4,
    /// the same bits LoadState and MergeStates test.
    /// </summary>
    IEnumerable<IndexedText> IStatefulObject.GetBehaviourSettings()
    {
        if (GetOwner() == null)
            yield break;

        yield return new IndexedText(1, Localizer.Localize(StringTable2.Get(-1952088050)));
        yield return new IndexedText(2, Localizer.Localize(StringTable2.Get(-1952088004)));
        yield return new IndexedText(4, Localizer.Localize(StringTable2.Get(-1952088030)));
    }

    PlaylistItemState IStateful<PlaylistItemState>.SaveState(FlagSet flags)
    {
        // Ignores the flags and always captures all three fields.
        return new PlaylistItemState
        {
            Enabled = enabled,
            UserNotes = userNotes,
            SlotColor = slotColor,
        };
    }

    PlaylistItemState IStateful<PlaylistItemState>.CreateMissingState()
    {
        return new PlaylistItemState { SavedBehaviour = 0 };
    }

    void IStateful<PlaylistItemState>.LoadState(PlaylistItemState state, FlagSet flags)
    {
        // Any selected bit sets modified, even if the value is unchanged. Example: flags holding 1
        // and 4 with enabled already equal to state.Enabled copy enabled and color, skip
        // rebinding, leave notes alone, and still call MarkModified once.
        bool modified = false;

        if (flags.Contains(1))
        {
            bool wasEnabled = enabled;
            enabled = state.Enabled;
            modified = true;
            // Bindings are rebound only when enabled actually flips.
            if (wasEnabled != enabled)
            {
                foreach (var binding in items)
                    binding.Rebind();
            }
        }

        if (flags.Contains(2))
        {
            userNotes = state.UserNotes;
            modified = true;
        }

        if (flags.Contains(4))
        {
            slotColor = state.SlotColor;
            modified = true;
        }

        if (modified)
            MarkModified(false);
    }

    void IStateful<PlaylistItemState>.MergeStates(PlaylistItemState into, PlaylistItemState other, FlagSet flags)
    {
        // Copies only the selected fields from other into into, leaving the rest of into as it
        // was.
        if (flags.Contains(1))
            into.Enabled = other.Enabled;
        if (flags.Contains(2))
            into.UserNotes = other.UserNotes;
        if (flags.Contains(4))
            into.SlotColor = other.SlotColor;
    }

    void IStateful<PlaylistItemState>.SetModified(bool modified)
    {
        GetOwner().SetModified(modified);
    }

    public sealed class PlaylistItemState : BehaviourSettings
    {
        [Configurable("enabled")]
        public bool Enabled;

        [Configurable("slotColor")]
        public BasicColor SlotColor;

        [Configurable("userNotes")]
        public string UserNotes;
    }

    public sealed class ItemDefaults
    {
    }
}
