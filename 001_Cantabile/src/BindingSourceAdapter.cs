/// <summary>
/// Adapts a MediaPlayerRack to TransportControl by returning the rack as both the source and the
/// route target, with its stored name as the label; Close runs at construction.
/// </summary>
sealed class BindingSourceAdapter : TransportControl
{
    MediaPlayerRack _parent;
    public BindingSourceAdapter(MediaPlayerRack parent)
    {
        _parent = parent;
        Close();
    }

    protected override MediaPlayerRack GetSource()
    {
        return _parent;
    }

    protected override IBindingSource GetRouteTarget()
    {
        return _parent;
    }

    protected override string GetLabel()
    {
        return ((IBindingSource)_parent).GetStoredName();
    }

}
