using System.Collections.Generic;

/// <summary>
/// Looks names up in several binders in the order they were added; the first that knows the name
/// wins.
/// </summary>
internal sealed class BinderChain : DynamicBinderBase
{
    private readonly List<DynamicBinderBase> _binders = new List<DynamicBinderBase>();

    public void Add(DynamicBinderBase binder)
    {
        if (binder != null)
            _binders.Add(binder);
    }

    public bool TryCallChild(string name, object[] args, out object result)
    {
        foreach (var binder in _binders)
        {
            if (binder.TryCallChild(name, args, out result))
                return true;
        }
        result = null;
        return false;
    }

    public bool TryGetChildValue(string name, out object result)
    {
        foreach (var binder in _binders)
        {
            if (binder.TryGetChildValue(name, out result))
                return true;
        }
        result = null;
        return false;
    }
}
