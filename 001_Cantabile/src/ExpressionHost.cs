/*
 * Registers named lookup providers: a TimeVariableProvider under "Constants", plus reflection
 * binders over Cantabile.Utils.FunctionLibrary and System.Math. It also runs two independent
 * nestable counters, one for batches and one for evaluations. Each counter fires its start
 * callback only on the outermost Begin, and its end callback only when the matching End brings it
 * back to zero. Subscribers register through Add/Remove pairs that swap the delegate fields with
 * compare-exchange loops.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public sealed class ExpressionHost : LayeredSettings
{
    private TimeVariableProvider m_constants;
    private int m_loadSuspendCount;
    private Action OnAboveLoadNotification;
    private Action OnAboveLoadCompleteNotification;
    private int m_updateSuspendCount;
    private Action OnSuspendDataBindingUpdates;
    private Action OnResumeDataBindingUpdates;

    public ExpressionHost()
    {
        m_constants = new TimeVariableProvider(this);
        AddChild("Constants", m_constants, true);
        AddChild("FL", new ReflectionMemberBinder(typeof(Cantabile.Utils.FunctionLibrary)), true);
        AddChild("Math", new ReflectionMemberBinder(typeof(System.Math)), true);
    }

    public TimeVariableProvider GetContext()
    {
        return m_constants;
    }

    public void BeginBatch()
    {
        // A count of -1 means the end callbacks are running; any Begin or End called from inside
        // them is ignored.
        if (m_loadSuspendCount == -1)
            return;

        m_loadSuspendCount++;
        if (m_loadSuspendCount == 1)
            OnAboveLoadNotification?.Invoke();
    }

    public void EndBatch()
    {
        if (m_loadSuspendCount == -1)
            return;

        m_loadSuspendCount--;
        // Only the outermost End goes further. With two nested Begins, the first End takes the
        // count from 2 to 1 and returns here, and the second takes it from 1 to 0.
        if (m_loadSuspendCount != 0)
            return;

        // The count is held at -1 while subscribers run, so Begin/End calls they make cannot
        // re-fire callbacks or unbalance the count, and it is then reset to 0.
        m_loadSuspendCount = -1;
        OnAboveLoadCompleteNotification?.Invoke();
        m_loadSuspendCount = 0;
    }

    public void AddBatchStarted(Action action)
    {
        Action sub;

        // The loop retries until the field still holds the delegate read at the top, so a
        // concurrent Add or Remove is not lost. Delegate.Combine builds a new invocation list
        // rather than changing the old one.
        do
        {
            sub = OnAboveLoadNotification;
            Action newsub = (Action)Delegate.Combine(sub, action);
            if (sub == Interlocked.CompareExchange(ref OnAboveLoadNotification, newsub, sub))
                break;
        } while (true);
    }

    public void RemoveBatchStarted(Action action)
    {
        Action sub;

        do
        {
            sub = OnAboveLoadNotification;
            // Delegate.Remove drops the last matching entry in the list; if the action was never
            // added, the same list is written back.
            Action newsub = (Action)Delegate.Remove(sub, action);
            if (sub == Interlocked.CompareExchange(ref OnAboveLoadNotification, newsub, sub))
                break;
        } while (true);
    }

    public void AddBatchEnded(Action action)
    {
        Action sub;

        do
        {
            sub = OnAboveLoadCompleteNotification;
            Action newsub = (Action)Delegate.Combine(sub, action);
            if (sub == Interlocked.CompareExchange(ref OnAboveLoadCompleteNotification, newsub, sub))
                break;
        } while (true);
    }

    public void RemoveBatchEnded(Action action)
    {
        Action sub;

        do
        {
            sub = OnAboveLoadCompleteNotification;
            Action newsub = (Action)Delegate.Remove(sub, action);
            if (sub == Interlocked.CompareExchange(ref OnAboveLoadCompleteNotification, newsub, sub))
                break;
        } while (true);
    }

    public void BeginEvaluation()
    {
        if (m_updateSuspendCount == -1)
            return;

        // Same scheme as BeginBatch but with its own counter, so evaluations and batches nest
        // independently of each other.
        m_updateSuspendCount++;
        if (m_updateSuspendCount == 1)
            OnSuspendDataBindingUpdates?.Invoke();
    }

    public void EndEvaluation()
    {
        if (m_updateSuspendCount == -1)
            return;

        m_updateSuspendCount--;
        if (m_updateSuspendCount != 0)
            return;

        m_updateSuspendCount = -1;
        OnResumeDataBindingUpdates?.Invoke();
        m_updateSuspendCount = 0;
    }

    public void AddEvaluationStarted(Action action)
    {
        Action sub;

        do
        {
            sub = OnSuspendDataBindingUpdates;
            Action newsub = (Action)Delegate.Combine(sub, action);
            if (sub == Interlocked.CompareExchange(ref OnSuspendDataBindingUpdates, newsub, sub))
                break;
        } while (true);
    }

    public void RemoveEvaluationStarted(Action action)
    {
        Action sub;

        do
        {
            sub = OnSuspendDataBindingUpdates;
            Action newsub = (Action)Delegate.Remove(sub, action);
            if (sub == Interlocked.CompareExchange(ref OnSuspendDataBindingUpdates, newsub, sub))
                break;
        } while (true);
    }

    public void AddEvaluationEnded(Action action)
    {
        Action sub;

        do
        {
            sub = OnResumeDataBindingUpdates;
            Action newsub = (Action)Delegate.Combine(sub, action);
            if (sub == Interlocked.CompareExchange(ref OnResumeDataBindingUpdates, newsub, sub))
                break;
        } while (true);
    }

    public void RemoveEvaluationEnded(Action action)
    {
        Action sub;

        do
        {
            sub = OnResumeDataBindingUpdates;
            Action newsub = (Action)Delegate.Remove(sub, action);
            if (sub == Interlocked.CompareExchange(ref OnResumeDataBindingUpdates, newsub, sub))
                break;
        } while (true);
    }
}
