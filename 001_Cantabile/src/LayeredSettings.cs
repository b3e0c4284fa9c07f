/*
 * Resolves dynamic member lookups in layers: its own values first, then a child binder whose name
 * matches, then a search through the inherited children in the order they were added. Calls are
 * forwarded only to inherited children, and the first child that handles a name wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class LayeredSettings : DynamicBinderBase
{
    Dictionary<string, object> _values;
    List<ChildEntry> _children = new List<ChildEntry>();

    public void AddChild(string name, DynamicBinderBase binder, bool inherited)
    {
        _children.Add(new ChildEntry() { name = name, binder = binder, inherited = inherited });
    }

    public void SetValue(string name, object value)
    {
        // The dictionary is created on the first SetValue, so _values stays null until then and
        // lookups check for that.
        if (_values == null)
            _values = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

        _values[name] = value;
    }

    public bool TryCallChild(string name, object[] args, out object result)
    {
        foreach (var child in _children.Where(x => x.inherited))
        {
            if (child.binder.TryCallChild(name, args, out result))
                return true;
        }

        result = null;
        return false;
    }

    public bool TryGetChildValue(string name, out object result)
    {
        if (_values != null && _values.TryGetValue(name, out result))
            return true;

        // Child names are compared ignoring case, like the value dictionary, and a match returns
        // the child binder itself rather than a value inside it.
        var match = _children.FirstOrDefault(x => string.Compare(x.name, name, true) == 0);
        if (match != null)
        {
            result = match.binder;
            return true;
        }

        foreach (var child in _children.Where(x => x.inherited))
        {
            if (child.binder.TryGetChildValue(name, out result))
                return true;
        }

        result = null;
        return false;
    }

    public DynamicBinderBase GetParentSettings()
    {
        return null;
    }

    class ChildEntry
    {
        public string name;
        public DynamicBinderBase binder;
        public bool inherited;
    }
}
