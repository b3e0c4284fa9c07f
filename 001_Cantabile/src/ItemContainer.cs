/*
 * Wraps a native item container and keeps its native child list in step with a managed list of
 * pan/fade effects. The list callbacks set each effect's owner and pass its handle or index to the
 * native side on insert, remove and move. A stored channel group is pushed to an effect when the
 * effect is inserted, and to every effect when ApplyContext runs.
 */
using System;

public sealed class ItemContainer : NativeObject
{
    public ItemContainer() : base(CoreInterop.Interop_Construct(HandleKind.ItemContainer, IntPtr.Zero))
    {
        _items.AfterInsert = OnItemInserted;
        _items.AfterRemove = OnItemRemoved;
        _items.Moved = (oldIndex, newIndex) =>
        {
            SetIntOption(oldIndex, newIndex);
        };
    }

    public void ApplyContext()
    {
        if (_context != null)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                _items[i].UpdatePanFade(_context);
            }
        }
    }

    public ObservableList2<PanFadeEffect> GetChildren()
    {
        return _items;
    }

    public MixerChannelGroup GetContext()
    {
        return _context;
    }

    public void SetContext(MixerChannelGroup context)
    {
        // Setting the context does not touch existing items; call ApplyContext afterwards to
        // update them.
        _context = context;
    }

    public bool GetActive()
    {
        return _active;
    }

    public void SetActive(bool active)
    {
        _active = active;
        MakeArgument(0, active);
    }

    public override void WriteTo(IndentedWriter w)
    {
        w.WriteLine(StringTable2.Get(-1952075824), new object[] { GetLabel(), GetActive() });
        // Children are written one indent level deeper, and the level is restored after them.
        w.SetIndentLevel(w.GetIndentLevel() + 1);
        foreach (PanFadeEffect item in _items)
        {
            item.WriteTo(w);
        }
        w.SetIndentLevel(w.GetIndentLevel() - 1);
    }

    void OnItemInserted(int index, PanFadeEffect item)
    {
        item.SetOwner(this);

        if (_context != null)
        {
            item.UpdatePanFade(_context);
        }

        SetPointer(index, item.GetHandle());
    }

    void OnItemRemoved(int index, PanFadeEffect item)
    {
        item.SetOwner(null);
        ResetOption(index);
    }

    private MixerChannelGroup _context;
    private bool _active;
    private ObservableList2<PanFadeEffect> _items = new ObservableList2<PanFadeEffect>();
}
