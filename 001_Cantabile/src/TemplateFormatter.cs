/*
 * Renders templates against the given context and list of PropertyBag items by building a
 * ContextStack and rendering it to a string. Both Format overloads share this instance as the
 * source of the context and the items.
 */
using System.Collections.Generic;

internal sealed class TemplateFormatter
{
    List<PropertyBag> _items;
    TargetBase _context;

    internal TemplateFormatter(TargetBase context, List<PropertyBag> items)
    {
        _context = context;
        _items = items;
    }

    internal TargetBase GetContext()
    {
        return _context;
    }

    public List<PropertyBag> GetItems()
    {
        return _items;
    }

    public string Format(object model)
    {
        // A single model goes straight into the stack's constructor.
        return new ContextStack(this, model).RenderToString();
    }

    public string Format(object[] models)
    {
        var stack = new ContextStack(this);
        foreach (var model in models)
        {
            // Models are pushed in array order, and the stack is rendered once after all pushes.
            stack.Push(model);
        }
        return stack.RenderToString();
    }
}
