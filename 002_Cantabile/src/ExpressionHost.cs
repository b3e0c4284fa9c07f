/*
 * Sets up a variable scope that exposes an action object, plus reflective wrappers over a function
 * library and System.Math, as named items. It also keeps two independent nesting counters that
 * bracket bulk changes. BeginUpdate/EndUpdate and BeginSession/EndSession each fire a start
 * callback only when the outermost call opens and an end callback only when the outermost call
 * closes, so nested callers raise a single pair of notifications. Listeners for the four callbacks
 * are attached and detached through lock-free compare-exchange loops.
 */
using System.Threading;

internal sealed class ExpressionHost : VariableScope
{
    public ExpressionHost()
    {
        // The action object receives this host and is also stored as the context GetContext
        // returns, so both paths reach the same instance.
        ActionObject value = new ActionObject(this);
        this.SetContext(value);
        base.AddNamedItem("ActionAccess", value, true);
        base.AddNamedItem("FunctionLibrary", new ReflectiveAccessor(typeof(Cantabile.Utils.FunctionLibrary)), true);
        base.AddNamedItem("Math", new ReflectiveAccessor(typeof(System.Math)), true);
    }

    public ActionObject GetContext()
    {
        return this.globalObject;
    }

    private void SetContext(ActionObject value)
    {
        this.globalObject = value;
    }

    /// <summary>
    /// Example: Begin, Begin, End, End moves the counter to 1, 2, 1, 0; the begin callback fires on
    /// the first call and the end callback on the last. Each EndUpdate must pair with an earlier
    /// BeginUpdate.
    /// </summary>
    public void BeginUpdate()
    {
        // -1 means the end listeners are running; begin and end calls made from inside them return
        // here, so they cannot re-trigger notifications.
        if (this.m_BatchUpdating == -1)
        {
            return;
        }
        this.m_BatchUpdating += 1;
        if (this.m_BatchUpdating == 1 && this.OnBeginCollectionUpdated != null)
        {
            this.OnBeginCollectionUpdated();
        }
    }

    public void EndUpdate()
    {
        if (this.m_BatchUpdating == -1)
        {
            return;
        }
        this.m_BatchUpdating -= 1;
        if (this.m_BatchUpdating != 0)
        {
            return;
        }
        this.m_BatchUpdating = -1;
        if (this.OnEndCollectionUpdated != null)
        {
            this.OnEndCollectionUpdated();
        }
        // The counter goes back to 0 only after the listeners return, which is what lets the -1
        // guard cover calls made from inside them.
        this.m_BatchUpdating = 0;
    }

    /// <summary>
    /// Retries until no other thread replaced the delegate between the read and the exchange, so
    /// concurrent adds are not lost; each pass builds a new combined delegate.
    /// </summary>
    public void AddBeginListener(System.Action action)
    {
        System.Action onBeginCollectionUpdated;
        System.Action action2 = this.OnBeginCollectionUpdated;
        do
        {
            onBeginCollectionUpdated = action2;
            System.Action value = (System.Action)System.Delegate.Combine(onBeginCollectionUpdated, action);
            action2 = Interlocked.CompareExchange<System.Action>(ref this.OnBeginCollectionUpdated, value, onBeginCollectionUpdated);
        }
        while (action2 != onBeginCollectionUpdated);
    }

    /// <summary>
    /// Same retry pattern using Delegate.Remove; removing an action that was never added leaves the
    /// invocation list unchanged.
    /// </summary>
    public void RemoveBeginListener(System.Action action)
    {
        System.Action onBeginCollectionUpdated;
        System.Action action2 = this.OnBeginCollectionUpdated;
        do
        {
            onBeginCollectionUpdated = action2;
            System.Action value = (System.Action)System.Delegate.Remove(onBeginCollectionUpdated, action);
            action2 = Interlocked.CompareExchange<System.Action>(ref this.OnBeginCollectionUpdated, value, onBeginCollectionUpdated);
        }
        while (action2 != onBeginCollectionUpdated);
    }

    public void AddEndListener(System.Action action)
    {
        System.Action onEndCollectionUpdated;
        System.Action action2 = this.OnEndCollectionUpdated;
        do
        {
            onEndCollectionUpdated = action2;
            System.Action value = (System.Action)System.Delegate.Combine(onEndCollectionUpdated, action);
            action2 = Interlocked.CompareExchange<System.Action>(ref this.OnEndCollectionUpdated, value, onEndCollectionUpdated);
        }
        while (action2 != onEndCollectionUpdated);
    }

    public void RemoveEndListener(System.Action action)
    {
        System.Action onEndCollectionUpdated;
        System.Action action2 = this.OnEndCollectionUpdated;
        do
        {
            onEndCollectionUpdated = action2;
            System.Action value = (System.Action)System.Delegate.Remove(onEndCollectionUpdated, action);
            action2 = Interlocked.CompareExchange<System.Action>(ref this.OnEndCollectionUpdated, value, onEndCollectionUpdated);
        }
        while (action2 != onEndCollectionUpdated);
    }

    /// <summary>
    /// Same nesting scheme as BeginUpdate but on its own counter, so sessions and batch updates can
    /// overlap without affecting each other's notifications.
    /// </summary>
    public void BeginSession()
    {
        if (this.m_NotifyUpdated == -1)
        {
            return;
        }
        this.m_NotifyUpdated++;
        if (this.m_NotifyUpdated == 1 && this.OnPreCollectionNamesUpdated != null)
        {
            this.OnPreCollectionNamesUpdated();
        }
    }

    public void EndSession()
    {
        if (this.m_NotifyUpdated == -1)
        {
            return;
        }
        this.m_NotifyUpdated--;
        if (this.m_NotifyUpdated != 0)
        {
            return;
        }
        // Same -1 guard as EndUpdate, here shielding the session-end listeners from re-entrant
        // calls.
        this.m_NotifyUpdated = -1;
        if (this.OnCollectionNamesUpdated != null)
        {
            this.OnCollectionNamesUpdated();
        }
        this.m_NotifyUpdated = 0;
    }

    public void AddSessionStartListener(System.Action action)
    {
        System.Action onPreCollectionNamesUpdated;
        System.Action action2 = this.OnPreCollectionNamesUpdated;
        do
        {
            onPreCollectionNamesUpdated = action2;
            System.Action value = (System.Action)System.Delegate.Combine(onPreCollectionNamesUpdated, action);
            action2 = Interlocked.CompareExchange<System.Action>(ref this.OnPreCollectionNamesUpdated, value, onPreCollectionNamesUpdated);
        }
        while (action2 != onPreCollectionNamesUpdated);
    }

    public void RemoveSessionStartListener(System.Action action)
    {
        System.Action onPreCollectionNamesUpdated;
        System.Action action2 = this.OnPreCollectionNamesUpdated;
        do
        {
            onPreCollectionNamesUpdated = action2;
            System.Action value = (System.Action)System.Delegate.Remove(onPreCollectionNamesUpdated, action);
            action2 = Interlocked.CompareExchange<System.Action>(ref this.OnPreCollectionNamesUpdated, value, onPreCollectionNamesUpdated);
        }
        while (action2 != onPreCollectionNamesUpdated);
    }

    public void AddSessionEndListener(System.Action action)
    {
        System.Action onCollectionNamesUpdated;
        System.Action action2 = this.OnCollectionNamesUpdated;
        do
        {
            onCollectionNamesUpdated = action2;
            System.Action value = (System.Action)System.Delegate.Combine(onCollectionNamesUpdated, action);
            action2 = Interlocked.CompareExchange<System.Action>(ref this.OnCollectionNamesUpdated, value, onCollectionNamesUpdated);
        }
        while (action2 != onCollectionNamesUpdated);
    }

    public void RemoveSessionEndListener(System.Action action)
    {
        System.Action onCollectionNamesUpdated;
        System.Action action2 = this.OnCollectionNamesUpdated;
        do
        {
            onCollectionNamesUpdated = action2;
            System.Action value = (System.Action)System.Delegate.Remove(onCollectionNamesUpdated, action);
            action2 = Interlocked.CompareExchange<System.Action>(ref this.OnCollectionNamesUpdated, value, onCollectionNamesUpdated);
        }
        while (action2 != onCollectionNamesUpdated);
    }

    /// <summary>
    /// Returned by GetContext and assigned once, in the constructor.
    /// </summary>
    private ActionObject globalObject;

    /// <summary>
    /// Nesting depth of BeginUpdate calls: 0 when idle, -1 while end listeners run.
    /// </summary>
    private int m_BatchUpdating;

    private System.Action OnBeginCollectionUpdated;

    private System.Action OnEndCollectionUpdated;

    /// <summary>
    /// Nesting depth of BeginSession calls, with the same 0 and -1 meanings.
    /// </summary>
    private int m_NotifyUpdated;

    private System.Action OnPreCollectionNamesUpdated;

    private System.Action OnCollectionNamesUpdated;
}
