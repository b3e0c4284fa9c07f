using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Represents a simple, linear, single plane undo stack
/// </summary>
/// <remarks>
/// This mimics the behaviour of an undo/redo stack in an application. For example, if a user
/// performs actions A -> B -> C, the undo stack will contain [A, B, C].  If the user undo's two
/// steps back to B, the stack will be [A, B] with C available for redo.  If the user then pefroms an
/// action D, the stack will become [A, B, D].
/// </remarks>
public sealed class ScreenStack<T>
{
    /// <summary>
    /// Keeps at most 20 steps; once a 21st is added the oldest is dropped.
    /// </summary>
    public ScreenStack()
    {
        _maxSteps = 20;
    }

    // Events
    public void AddChanging(Action action)
    {
        Action action2;
        Action second;
        // Lock-free subscribe: retry the compare-exchange until no other thread swapped the
        // delegate in between, so concurrent adds are never lost.
        Action action4 = _stateChanged;
        do
        {
            action2 = action4;
            second = (Action)Delegate.Combine(action2, action);
            action4 = Interlocked.CompareExchange<Action>(ref _stateChanged, second, action2);
        }
        while (action4 != action2);
    }

    public void RemoveChanging(Action action)
    {
        Action action2;
        Action action4 = _stateChanged;
        do
        {
            action2 = action4;
            var second = (Action)Delegate.Remove(action2, action);
            action4 = Interlocked.CompareExchange<Action>(ref _stateChanged, second, action2);
        }
        while (action4 != action2);
    }

    public void AddChanged(Action action)
    {
        Action action2;
        Action second;
        Action action4 = _actionAdded;
        do
        {
            action2 = action4;
            second = (Action)Delegate.Combine(action2, action);
            action4 = Interlocked.CompareExchange<Action>(ref _actionAdded, second, action2);
        }
        while (action4 != action2);
    }

    public void RemoveChanged(Action action)
    {
        Action action2;
        Action action4 = _actionAdded;
        do
        {
            action2 = action4;
            var second = (Action)Delegate.Remove(action2, action);
            action4 = Interlocked.CompareExchange<Action>(ref _actionAdded, second, action2);
        }
        while (action4 != action2);
    }

    protected void OnChanging()
    {
        // Copy to a local first so a handler removed on another thread between the null check and
        // the call cannot cause a null invocation.
        var stateChanged = _stateChanged;
        if (stateChanged != null)
            stateChanged();
    }

    protected void OnChanged()
    {
        var actionAdded = _actionAdded;
        if (actionAdded != null)
            actionAdded();
    }

    public void OnTopChanged()
    {
        var changedSinceSaveChanged = _changedSinceSaveChanged;
        if (changedSinceSaveChanged != null)
            changedSinceSaveChanged();
    }

    /// <summary>
    /// Perform an action and add it to the stack
    /// </summary>
    public void ShowScreen(T context, ReversibleAction<T> action)
    {
        // Steps can't be added while an undo or redo is running, because applying a step must not
        // record new history.
        if (IsLocked())
            throw new InvalidOperationException(StringTable2.cca(-1951938877));

        // Raise the doing event
        if (_suspendTransaction == null)
            OnChanging();

        // Perform the action
        try
        {
            // If Apply throws, AddScreen is skipped, so a failed action never reaches the history.
            action.Apply(context);

            // Add the step to the undo stack
            AddScreen(action);
        }
        catch (BridgeException)
        {
            // Just ignore
        }
        finally
        {
            // Raise after event
            if (_suspendTransaction == null)
            {
                // Runs even on failure so listeners always see a changed event for each changing
                // event.
                this.OnChanged();
            }
        }
    }

    /// <summary>
    /// Gets the next action to be undone
    /// </summary>
    public ReversibleAction<T> GetTop()
    {
        if (_undoPosition > 0)
            return _steps[_undoPosition - 1];
        else
            return null;
    }

    public void PopScreen(T context)
    {
        if (!HasTop())
            return;

        // Raise the doing event
        OnChanging();
        // The current action must stop merging edits before history moves, or later edits would
        // fold into a step that is no longer on top.
        ClearCurrentAction();

        // Unperform the action
        Lock();
        ReversibleAction<T> step = _steps[_undoPosition - 1];
        // Read before reverting so the top-changed event reflects the step that was just undone.
        bool changesTop = step.CanApply();
        try
        {
            step.Revert(context);
        }
        finally
        {
            Unlock();
        }

        // Decremented only after Revert succeeds; if Revert throws, the position and the lock
        // count stay as they were.
        _undoPosition--;

        if (changesTop)
            OnTopChanged();

        // Raise after event
        OnChanged();
    }

    /// <summary>
    /// Gets the next action to be redone
    /// </summary>
    public ReversibleAction<T> GetForward()
    {
        if (_undoPosition < _steps.Count)
            return _steps[_undoPosition];
        else
            return null;
    }

    public void GoForward(T context)
    {
        if (!HasForward())
            return;

        // Raise the doing event
        OnChanging();
        ClearCurrentAction();

        // Perform the action
        Lock();
        ReversibleAction<T> step = _steps[_undoPosition];
        bool changesTop = step.CanApply();
        try
        {
            step.Apply(context);
        }
        finally
        {
            Unlock();
        }

        // Same order as undo: the position advances only after Apply completes.
        _undoPosition++;

        if (changesTop)
            OnTopChanged();

        // Raise after event
        OnChanged();
    }

    public TItem ActiveAs<TItem>() where TItem : ReversibleAction<T>
    {
        return _currentAction as TItem;
    }

    /// <summary>
    /// Gets the current action or tries to create one if there isn't one
    /// </summary>
    public TItem ActiveOrCreate<TItem>() where TItem : ReversibleAction<T>, new()
    {
        var action = ActiveAs<TItem>();
        if (action != null)
            return action;

        // The new action is recorded without being applied; the caller is expected to fill it in
        // through later edits.
        action = new TItem();
        AddScreen(action);
        return action;
    }

    /// <summary>
    /// Collects the following actions into one grouped action
    /// </summary>
    public void BeginBatch(string transactionName)
    {
        if (IsLocked())
            return;

        // First suspend nesting?
        if (_suspendCount == 0)
        {
            // Only the outermost BeginBatch creates the group. Nested calls just deepen the count,
            // so A{B{}} gives one step.
            _suspendTransaction = new CompositeHandler<T>(transactionName);
            OnChanging();
        }

        _suspendCount++;
        ClearCurrentAction();
    }

    public void EndBatch()
    {
        if (IsLocked())
            return;

        // Unbalanced EndBatch calls are rejected rather than silently ignored.
        if (_suspendCount == 0 || _suspendTransaction == null)
            throw new InvalidOperationException(StringTable2.cca(-1951938942));

        _suspendCount--;
        if (_suspendCount == 0)
        {
            // Add the grouped action
            var transaction = _suspendTransaction;
            _suspendTransaction = null;
            // The group is cleared before AddScreen; otherwise AddScreen would add the group to
            // itself.
            AddScreen(transaction);

            // Raise events
            OnChanged();
        }

        ClearCurrentAction();
    }

    /// <summary>
    /// Returns true if the stack is locked against changes
    /// </summary>
    public bool IsLocked()
    {
        return _historyChecks > 0;
    }

    /// <summary>
    /// Clear the undo stack
    /// </summary>
    public void Reset()
    {
        // Clear state
        _steps.Clear();
        _undoPosition = 0;
        _suspendTransaction = null;
        _suspendCount = 0;
        // Also clears any lock, so a reset during an undo or redo leaves the stack unlocked.
        _historyChecks = 0;

        ClearCurrentAction();
    }

    // Events
    public void AddTopChanged(Action action)
    {
        Action action2;
        Action second;
        Action action4 = this._changedSinceSaveChanged;
        do
        {
            action2 = action4;
            second = (Action)Delegate.Combine(action2, action);
            action4 = Interlocked.CompareExchange<Action>(ref this._changedSinceSaveChanged, second, action2);
        }
        while (action4 != action2);
    }

    public void RemoveTopChanged(Action action)
    {
        Action action2;
        Action action4 = this._changedSinceSaveChanged;
        do
        {
            action2 = action4;
            var second = (Action)Delegate.Remove(action2, action);
            action4 = Interlocked.CompareExchange<Action>(ref this._changedSinceSaveChanged, second, action2);
        }
        while (action4 != action2);
    }



    public bool HasTop()
    {
        return GetTop() != null;
    }



    public bool HasForward()
    {
        return GetForward() != null;
    }

    public string GetTopName()
    {
        ReversibleAction<T> action = GetTop();
        if (action == null)
            return null;
        return action.GetName();
    }

    public string GetForwardName()
    {
        ReversibleAction<T> action = GetForward();
        if (action == null)
            return null;
        return action.GetName();
    }



    /// <summary>
    /// Manage the lock state
    /// </summary>
    public void Lock()
    {
        this._historyChecks++;
        // A lock also ends the current mergeable action.
        this.ClearCurrentAction();
    }

    public void Unlock()
    {
        if (this._historyChecks == 0)
        {
            // More unlocks than locks is an error.
            throw new InvalidOperationException(StringTable2.cca(-1951938731));
        }
        this._historyChecks--;
    }

    // Helpers
    public void AddScreen(ReversibleAction<T> action)
    {
        if (IsLocked())
            return;

        // Redirect to grouped action
        if (_suspendTransaction != null)
        {
            // Inside a batch, steps go into the group and do not truncate redo or count toward the
            // limit.
            _suspendTransaction.AddChild(action);
            return;
        }

        // Truncate stack
        TruncateUndoStack();

        // Append it in
        _steps.Add(action);

        // Limit number of undo steps
        if (_steps.Count > _maxSteps)
        {
            _steps.RemoveAt(0);
        }
        else
        {
            // Advance undo point
            _undoPosition++;
        }

        // Raise event
        if (action.CanApply())
            this.OnTopChanged();

        // The new step stays current, so ActiveOrCreate can keep merging into it until history
        // moves.
        _currentAction = action;
    }

    void TruncateUndoStack()
    {
        // Redo is kept while a batch is open; truncation happens when the finished group is added.
        if (_suspendCount != 0)
            return;

        // There's nothing to truncate if nothing has been undone
        while (_undoPosition < _steps.Count)
        {
            _steps.RemoveAt(_undoPosition);
        }

        ClearCurrentAction();
    }

    private void ClearCurrentAction()
    {
        if (_currentAction != null)
        {
            _currentAction.Reset();
            _currentAction = null;
        }
    }

    // State
    private Action _stateChanged;
    private Action _actionAdded;
    private Action _changedSinceSaveChanged;
    private CompositeHandler<T> _suspendTransaction;
    private ReversibleAction<T> _currentAction;
    private int _undoPosition;
    private int _maxSteps;
    private int _suspendCount;
    private int _historyChecks;
    private List<ReversibleAction<T>> _steps = new List<ReversibleAction<T>>();
}
