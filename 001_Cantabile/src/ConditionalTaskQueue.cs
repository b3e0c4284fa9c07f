/*
 * Keeps a list of callbacks for RunAll to call. A callback stays registered only while it keeps
 * returning true.
 */
using System;
using System.Collections.Generic;

internal sealed class ConditionalTaskQueue
{
    List<Func<bool>> _actions = new List<Func<bool>>();

    public ConditionalTaskQueue()
    {
    }

    public void RunAll()
    {
        // The loop runs backwards so that RemoveAt(i) does not shift items still to be visited.
        // Each callback runs once per call.
        for (int i=_actions.Count-1; i>=0; i--)
        {
            if (!_actions[i]())
                _actions.RemoveAt(i);
        }
    }

    public void Register(Func<bool> action)
    {
        _actions.Add(action);
    }

    public void Unregister(Func<bool> action)
    {
        _actions.RemoveAll(o => o == action);
    }
}
