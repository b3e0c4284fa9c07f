/*
 * ChannelGroup wraps a native handle and keeps an observable list of MidiFilterItem mirrored into
 * native slots through the list's insert, remove and move callbacks. It recomputes whether any
 * item is enabled after each list change. Parent, routing, selection and the input and output
 * handles are passed through numbered MakeArgument slots. ExpressionFilterBase is a base for
 * evaluated expressions, and TryEvaluate turns a result into a truth value.
 */
using System;
using System.Collections.Generic;

using PetaJson;

public sealed class ChannelGroup : AttachableObject, IAttachable, PetaJson.IJsonLoaded
{
    public System.Action Updated;
    public System.Action AnyEnabledChanged;
    // Raised after every change of the item list (views refresh their labels).
    public event System.Action Changed;
    
    /// <summary>
    /// Required configuration key; the callbacks set in the constructor keep the native side in
    /// step with this list.
    /// </summary>
    [Configurable("items", IsRequired = true)]
    private ObservableList2<MidiFilterItem> _items=new ObservableList2<MidiFilterItem>();
    private bool _enabled;
    private IAttachable _parent;
    private ILabelSource _routing;
    private BindableHandle _inputs;
    private BindableHandle _outputs;
    private MidiFilterItem _selected;
    private object _tag;
    private object _wrapper;

    public ChannelGroup() : base(CoreInterop.Interop_Construct(HandleKind.ChannelGroup, IntPtr.Zero))
    {
        // On insert, native slot i gets the item's handle and the item gets this group as owner
        // before listeners are notified, so handlers see a consistent state.
        _items.AfterInsert=(i, item) =>
            {
                SetPointer(i, item.GetHandle());
                item.SetOwner(this);
                OnItemsChanged();
            };
        _items.AfterRemove=(i, item) =>
            {
                ResetOption(i);
                item.SetOwner(null);
                OnItemsChanged();
            };
        // A move is forwarded as a from/to index pair, not as a remove followed by an insert.
        _items.Moved = (fromIndex, toIndex) =>
            {
                SetIntOption(fromIndex, toIndex);
                OnItemsChanged();
            };
        // Only the Professional edition sets native flag slot 9.
        if (AppInfo.HasEdition(FeatureFlag.Professional))
            MakeArgument(9, true);
    }
    
    public void OnItemsChanged()
    {
        if (Updated != null)
            Updated();
        if (Changed != null)
            Changed();
        // Updated fires before Changed, then the enabled summary is recomputed. Example: with
        // items [disabled, enabled] it is true, and removing the enabled item makes it false and
        // raises AnyEnabledChanged.
        SetAnyEnabled(System.Linq.Enumerable.Any((IEnumerable<MidiFilterItem>)_items, (a) => a.Enabled));
    }
    
    public bool IsAnyEnabled()
    {
        return _enabled;
    }
    
    public void SetAnyEnabled(bool value)
    {
        // The event fires only when the value actually flips, so repeated list changes with no
        // change in state raise nothing.
        if (_enabled!=value)
        {
            _enabled=value;
            if (AnyEnabledChanged!=null)
                AnyEnabledChanged();
        }
    }
    
    public ObservableList2<MidiFilterItem> GetItems()
    {
        return _items;
    }
    
    public IAttachable GetParent()
    {
        return _parent;
    }

    /// <summary>
    /// The old parent is detached before the new one is attached. Slot 0 receives the handle
    /// returned by the parent's Attach, or zero when the parent is null.
    /// </summary>
    public void SetParent(IAttachable parent)
    {
        if (_parent!=null)
            _parent.Detach();
        _parent=parent;
        MakeArgument(0, _parent==null ? IntPtr.Zero : _parent.Attach(this));
    }

    public ILabelSource GetRouting()
    {
        return _routing;
    }

    public void SetRouting(ILabelSource routing)
    {
        _routing=routing;
        MakeArgument(5, routing==null ? IntPtr.Zero : routing.GetNativeHandle());
    }

    /// <summary>
    /// Created on first call from slot 2 and cached, so every later call returns the same wrapper.
    /// </summary>
    public BindableHandle GetInputs()
    {
        if (_inputs==null)
            _inputs=new BindableHandle(this, MakeArgument(2));
        return _inputs;
    }

    public BindableHandle GetOutputs()
    {
        if (_outputs==null)
            _outputs=new BindableHandle(this, MakeArgument(3));
        return _outputs;
    }
    
    public MidiFilterItem GetSelected()
    {
        return _selected;
    }
    
    public void SetSelected(MidiFilterItem item)
    {
        _selected=item;
        MakeArgument(4, NativeHandleExtensions.GetNativeHandle(item));
    }
    
    /// <summary>
    /// Hands this group's parent reference to the target block without calling Detach or Attach,
    /// and leaves this group with no parent.
    /// </summary>
    public void MoveTo(ChannelGroup block)
    {
        MakeArgument(6, block.GetHandle());
        block._parent=_parent;
        _parent=null;
    }
    
    /// <summary>
    /// A nonzero value from the slot counts as true.
    /// </summary>
    public bool IsSoloed()
    {
        return MakeArgument(7)!=IntPtr.Zero;
    }
    
    public bool IsMuted()
    {
        return MakeArgument(8)!=IntPtr.Zero;
    }
    
    public object GetTag()
    {
        return _tag;
    }

    public void SetTag(object items)
    {
        _tag=items;
    }

    /// <summary>
    /// Stores the attaching wrapper and returns the handle from slot 1, which the child then writes
    /// into its own slot 0 in SetParent.
    /// </summary>
    IntPtr IAttachable.Attach(object wrapper)
    {
        _wrapper=wrapper;
        return MakeArgument(1);
    }
    
    void IAttachable.Detach()
    {
        _wrapper=null;
    }

    /// <summary>
    /// Once JSON loading has filled the list, each item's owner is set back to this group.
    /// </summary>
    void PetaJson.IJsonLoaded.OnJsonLoaded(PetaJson.IJsonReader reader)
    {
        EnumerableExtensions2.ForEach<MidiFilterItem>(_items, (a) => a.SetOwner(this));
    }
}

internal abstract class ExpressionFilterBase : IndentedWriter2
{
    public ExpressionFilterBase(StateLocator a) : base(a)
    {
    }

    public virtual object Evaluate(ContextStack context)
    {
        return null;
    }
    
    public override string ToString()
    {
        return "";
    }


    /// <summary>
    /// The result of Evaluate is tested with IsTruthy. A SerializationException gives false, and
    /// any other exception propagates.
    /// </summary>
    public bool TryEvaluate(ContextStack context)
    {
        try
        {
            return ObjectUtils.IsTruthy(Evaluate(context));
        }
        catch (SerializationException)
        {
            return false;
        }
    }
}
