using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Exposes the current item of a loop to scripts
/// </summary>
internal sealed class ScriptContextAdapter : IDynamicObject
{
    /// <summary>
    /// Constructs a new instance of this adapter
    /// </summary>
    /// <param name="state">The current loop state</param>
    public ScriptContextAdapter(LoopIterationState state)
    {
        _state = state;
    }

    /// <summary>
    /// Get the current loop state
    /// </summary>
    /// <returns>The current state</returns>
    public LoopIterationState GetState()
    {
        return _state;
    }

    /// <summary>
    /// Invoke a member on the current item
    /// </summary>
    /// <param name="name">Member name</param>
    /// <param name="args">Arguments to the call</param>
    /// <param name="result">Receives the result of the call</param>
    bool IDynamicObject.TryInvokeMember(string name, object[] args, out object result)
    {
        // Calls are forwarded to the current loop item, so they resolve against whichever item is
        // active when the script runs.
        return ObjectUtils.TryInvokeMember(GetState().Current(), name, null, args, out result);
    }

    /// <summary>
    /// Get the value of a named property of the current item
    /// </summary>
    /// <param name="name">Property name</param>
    /// <param name="value">Receives the property's value</param>
    bool IDynamicObject.TryGetMember(string name, out object value)
    {
        return ObjectUtils.TryGetProperty(GetState().Current(), name, out value);
    }

    private LoopIterationState _state;
}

/// <summary>
/// State of a loop over a collection
/// </summary>
internal sealed class LoopIterationState
{
    /// <summary>
    /// Get the index in the iteration (-1 when not iterating)
    /// </summary>
    /// <returns></returns>
    public int Index()
    {
        return _Index;
    }

    /// <summary>
    /// Get the index in the iteration, counting from 1
    /// </summary>
    /// <returns></returns>
    public int NextIndex()
    {
        return _Index + 1;
    }

    /// <summary>
    /// Return true if the index is odd
    /// </summary>
    public bool IsOdd()
    {
        // Parity is taken from the zero-based index, so the first item (index 0) counts as even.
        return (_Index & 0x01) != 0;
    }

    /// <summary>
    /// Return true if the index is even
    /// </summary>
    public bool IsEven()
    {
        return (_Index & 0x01) == 0;
    }

    /// <summary>
    /// Return true if the index is the first in the iteration
    /// </summary>
    public bool IsFirst()
    {
        return _Index == 0;
    }

    /// <summary>
    /// Return true if the index is the last in the iteration
    /// </summary>
    public bool IsLast()
    {
        // Outside a loop the index is -1 and the count -2, so -1 == -2 - 1 is false and IsLast
        // stays false.
        return _Index == _Count - 1;
    }

    /// <summary>
    /// Get the number of items in the iteration
    /// </summary>
    public int Count()
    {
        return _Count;
    }

    /// <summary>
    /// Get the current item in the iteration
    /// </summary>
    public object Current()
    {
        return _Current;
    }

    /// <summary>
    /// Get the collection being iterated
    /// </summary>
    public object Collection()
    {
        return _Collection;
    }

    /// <summary>
    /// Run the branches of a node over each item of a collection
    /// </summary>
    /// <param name="node">The loop node</param>
    /// <param name="stack">The context stack</param>
    /// <param name="collection">The collection to iterate</param>
    internal void Run(ConditionalBranchNode node, ContextStack stack, object collection)
    {
        // The collection is copied into a list first so Count and IsLast are known before the
        // first branch runs.
        var items = new List<object>();
        _Collection = collection;

        // A value that is not enumerable gives an empty list, so the false branch runs, if there
        // is one.
        var enumerable = _Collection as IEnumerable;
        if (enumerable != null)
        {
            foreach (var item in enumerable)
            {
                items.Add(item);
            }
            if (node.isOptional)
            {
                // For optional nodes the items are visited in reverse order.
                items.Reverse();
            }
        }

        // The adapter is pushed even when there are no items, so the false branch sees the same
        // context depth.
        stack.Push(new ScriptContextAdapter(this));

        _Index = -1;
        // The -1/-2 pair marks "not iterating" and keeps IsLast false while no loop is running.
        _Count = -2;
        if (items.Count > 0)
        {
            _Count = items.Count;
            _Index = 0;
            while (_Index < _Count)
            {
                // Current is set before the branch runs so scripts reading through the adapter see
                // this item.
                _Current = items[_Index];
                node.trueBranch.AttachTarget(stack);
                _Index++;
            }
            // State is reset after the loop so a nested or later read cannot see a stale item.
            _Index = -1;
            _Count = -2;
            _Current = null;
        }
        else if (node.falseBranch != null)
        {
            node.falseBranch.AttachTarget(stack);
        }

        // The pop balances the push above on both the item path and the empty path.
        stack.Pop();
    }

    private int _Index;
    private int _Count;
    private object _Current;
    private object _Collection;
}
