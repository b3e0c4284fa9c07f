/// <summary>
/// An expression filter whose Evaluate wraps the current ContextStack and a fixed level in a
/// ParameterBridge. That bridge is a dynamic object that forwards member invocations and member
/// lookups to the context at that level, so the expression can reach names defined at that level.
/// </summary>
sealed class ParameterBridgeFactory : ExpressionFilterBase
{
    public ParameterBridgeFactory(StateLocator locator, int level)
        : base(locator)
    {
        _level = level;
    }

    int _level;

    public override object Evaluate(ContextStack context)
    {
        return new ParameterBridge(context, _level);
    }

    internal override void WriteBody(int indent)
    {
        IndentedWriter2.WriteIndented(indent, StringTable2.Get(-1951925184), new object[] { _level });
    }
}

sealed class ParameterBridge : IDynamicObject
{
    public ParameterBridge(ContextStack context, int level)
    {
        _context = context;
        _level = level;
    }

    ContextStack _context;
    int _level;

    public bool TryInvokeMember(string name, object[] args, out object result)
    {
        result = _context.Invoke(name, args, _level);
        // Always reports success; the outcome of the call is whatever Invoke returns.
        return true;
    }

    public bool TryGetMember(string name, out object value)
    {
        return _context.TryLookup(name, out value, _level);
    }
}
