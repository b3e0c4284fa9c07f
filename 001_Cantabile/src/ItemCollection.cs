/*
 * An observable list of TextNote that gives each inserted note a unique ID, keeps each note's
 * parent in step with membership, and passes insert, remove, move and visibility changes to
 * subscribers through private events. The add and remove methods are the only way to subscribe.
 * Insert2, Remove2, Move2 and Modify do not change the list directly: each wraps the change in an
 * action object and hands it to the command queue. SetCommandQueue must therefore be called before
 * any of them. IndexOfVisible counts positions among visible notes only.
 */
using System;
using System.Linq;

public sealed class ItemCollection : ObservableList2<TextNote>
{
    private RackDocument m_Owner;
    /// <summary>
    /// Stays null until SetCommandQueue is called, and Insert2, Remove2, Move2 and Modify all go
    /// through it.
    /// </summary>
    private ScreenStack<RackDocument> m_CommandQueue;

    /// <summary>
    /// A counter stored under "nextUniqueID" that starts at 1 and is passed by reference to
    /// IndexAllocator on every insert.
    /// </summary>
    [Configurable("nextUniqueID")]
    public int NextUniqueID = 1;

    private event Action<int, TextNote> ItemInserted;
    private event Action<int, TextNote> ItemRemoved;
    private event Action<int, int> ItemMoved;
    private event Action<int, TextNote, bool> ItemVisibilityChanged;

    public ItemCollection(RackDocument owner)
    {
        this.SetOwner(owner);
        // Before each insert, FindFreeIndex gets the note's UniqueId and the counter by reference,
        // together with the IDs already in the list.
        this.BeforeInsert = (index, item) => IndexAllocator.FindFreeIndex(ref item.UniqueId, ref this.NextUniqueID, this.Select(x => x.UniqueId));
        this.AfterInsert = new Action<int, TextNote>(this.OnAfterInsert);
        this.AfterRemove = new Action<int, TextNote>(this.OnAfterRemove);
        this.Moved = new Action<int, int>(this.OnMoved);
    }

    public RackDocument GetOwner() => 
        this.m_Owner;

    internal void SetOwner(RackDocument owner)
    {
        this.m_Owner = owner;
    }

    public ScreenStack<RackDocument> GetCommandQueue() => 
        this.m_CommandQueue;

    public void SetCommandQueue(ScreenStack<RackDocument> queue)
    {
        this.m_CommandQueue = queue;
    }

    public void AddInsertedHandler(Action<int, TextNote> handler)
    {
        this.ItemInserted += handler;
    }

    public void RemoveInsertedHandler(Action<int, TextNote> handler)
    {
        this.ItemInserted -= handler;
    }

    public void AddRemovedHandler(Action<int, TextNote> handler)
    {
        this.ItemRemoved += handler;
    }

    public void RemoveRemovedHandler(Action<int, TextNote> handler)
    {
        this.ItemRemoved -= handler;
    }

    public void AddMovedHandler(Action<int, int> handler)
    {
        this.ItemMoved += handler;
    }

    public void RemoveMovedHandler(Action<int, int> handler)
    {
        this.ItemMoved -= handler;
    }

    public void AddVisibilityHandler(Action<int, TextNote, bool> handler)
    {
        this.ItemVisibilityChanged += handler;
    }

    public void RemoveVisibilityHandler(Action<int, TextNote, bool> handler)
    {
        this.ItemVisibilityChanged -= handler;
    }

    /// <summary>
    /// Example: with notes A (visible), B (hidden) and C (visible), IndexOfVisible(C) is 1. A
    /// hidden note, or a note not in the list, gives -1.
    /// </summary>
    public int IndexOfVisible(TextNote item)
    {
        if (item.Hidden)
        {
            return -1;
        }
        int index = 0;
        foreach (TextNote note in this)
        {
            if (note == item)
            {
                return index;
            }
            if (!note.Hidden)
            {
                index++;
            }
        }
        return -1;
    }

    private void OnAfterInsert(int index, TextNote item)
    {
        // The parent is set before handlers run, so they see the note already attached to this
        // list.
        item.SetParent(this);
        if (this.ItemInserted != null)
        {
            this.ItemInserted(index, item);
        }
    }

    private void OnAfterRemove(int index, TextNote item)
    {
        // Handlers run before the parent is cleared, so they can still reach the list through the
        // removed note.
        if (this.ItemRemoved != null)
        {
            this.ItemRemoved(index, item);
        }
        item.SetParent(null);
    }

    private void OnMoved(int from, int to)
    {
        if (this.ItemMoved != null)
        {
            this.ItemMoved(from, to);
        }
    }

    public void Insert2(int index, TextNote item)
    {
        // A negative index means append: with 3 notes, index -1 becomes 3.
        if (index < 0)
        {
            index = this.Count;
        }
        this.GetCommandQueue().ShowScreen(null, new InsertItemAction(this, index, item));
    }

    public void Remove2(TextNote item)
    {
        // The index is looked up when the action is created, not when the queue runs it.
        this.GetCommandQueue().ShowScreen(null, new ListRemoveAction(this, this.IndexOf(item)));
    }

    public void Move2(int from, int to)
    {
        this.GetCommandQueue().ShowScreen(null, new IndexSwapCommand(this, from, to));
    }

    internal void NotifyVisibilityChanged(TextNote item, bool visible)
    {
        if (this.ItemVisibilityChanged != null)
        {
            // Subscribers receive the note's index in the full list, hidden notes included, not
            // its visible index.
            this.ItemVisibilityChanged(this.IndexOf(item), item, visible);
        }
    }

    public void Modify(TextNote item, Action action)
    {
        // The caller's change runs inside a VisibilityChangeCommand sent through the command
        // queue, not directly on the note.
        this.GetCommandQueue().ShowScreen(null, new VisibilityChangeCommand(this, item, action));
    }

    internal void SetAllTitles(string title)
    {
        EnumerableExtensions2.ForEach(this, new Action<TextNote>(x => x.SetImageFileRelative(title)));
    }

    internal void SetAllLabels(string label)
    {
        EnumerableExtensions2.ForEach(this, new Action<TextNote>(x => x.TryLoadImageFile(label)));
    }
}
