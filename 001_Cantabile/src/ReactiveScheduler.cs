/*
 * Groups changes to a set of racks into nestable batches and, when the outermost batch ends,
 * reconciles the racks, their routable objects and their connections against a snapshot taken when
 * that batch began. BeginBatch at depth one suspends the host, copies the current state and saves
 * each connection's target, pin, flags and channel as its previous values before blanking them.
 * EndBatch at depth one repeats RunUpdatePass until a pass finishes without a new BeginBatch
 * arriving during its first phase, then clears the bookkeeping sets. Exceptions thrown by
 * callbacks are collected by InvokeEach and rethrown together once the batch state is reset. A
 * separate buffer holds log lines until Flush passes them to the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class ReactiveScheduler
{
    /// <summary>
    /// Live rack list; its order sets the order of per-rack callbacks and of the connections
    /// gathered from the racks.
    /// </summary>
    private List<RackBase> nodes = new List<RackBase>();
    private HostController host;
    private AudioEngine engine;
    /// <summary>
    /// Nesting count of open batches: only the step from zero to one takes a snapshot, and only the
    /// EndBatch that finds it at one or less runs the update.
    /// </summary>
    private int batchDepth;
    /// <summary>
    /// These three snapshots are taken by the outermost BeginBatch and are empty lists when
    /// inactive, so activating makes every current item count as new.
    /// </summary>
    private List<RackBase> snapshotNodes;
    private List<RoutableObject> snapshotObservers;
    private List<Connection> snapshotConnections;
    private bool isActive;
    private bool wasActive;
    private bool isEnding;
    /// <summary>
    /// Set when BeginBatch is called while an update is ending; RunUpdatePass then stops after its
    /// first phase and returns false so EndBatch runs it again.
    /// </summary>
    private bool restartRequested;
    private bool inFirstPhase;
    /// <summary>
    /// These five sets record items that already received their first-phase callback in a pass that
    /// was restarted, so the rerun does not call them a second time.
    /// </summary>
    private HashSet<RackBase> resolvedNodes = new HashSet<RackBase>();
    private HashSet<RackBase> retiredNodes = new HashSet<RackBase>();
    private HashSet<RoutableObject> notifiedObservers = new HashSet<RoutableObject>();
    private HashSet<RoutableObject> pendingObservers = new HashSet<RoutableObject>();
    private HashSet<RoutableObject> readyObservers = new HashSet<RoutableObject>();
    /// <summary>
    /// Null unless a callback has thrown during the current EndBatch.
    /// </summary>
    private List<AsyncOutcome> failures;
    /// <summary>
    /// Filled only while connections are traversed for feedback, mapping each loaded rack to the
    /// hosts that loaded it.
    /// </summary>
    private Dictionary<Rack, List<RackHost2>> hostsByRack = new Dictionary<Rack, List<RackHost2>>();

    public ReactiveScheduler(HostController a)
    {
        this.host = a;
        this.engine = a.GetAudioEngine().GetAudioCore();
        // Registers a variable whose text is computed on demand by GetNodeCountText; AddNode
        // notifies it so readers refresh.
        this.host.GetAudioEngine().GetVariables().SetVariable(StringTable2.Get(-1952155529), new Func<string>(this.GetNodeCountText));
    }

    public bool HasPendingBatch()
    {
        return this.batchDepth > 0;
    }

    public void Activate()
    {
        // No-op when already active; otherwise the flag flips inside a batch, so the snapshot
        // reflects the inactive state and every rack is treated as added.
        if (!this.isActive)
        {
            this.BeginBatch(StringTable2.Get(-1952155620));
            this.isActive = true;
            this.EndBatch();
        }
    }

    public void Deactivate()
    {
        // With isActive false at update time, every rack and object in the snapshot is treated as
        // removed.
        if (this.isActive)
        {
            this.BeginBatch(StringTable2.Get(-1952155645));
            this.isActive = false;
            this.EndBatch();
        }
    }

    public void AddNode(RackBase a)
    {
        // Wrapping the list change in a batch makes the update pass treat the rack as new,
        // provided the scheduler is active.
        this.BeginBatch(StringTable2.Get(-1952155610));
        this.nodes.Add(a);
        this.EndBatch();
        this.host.GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952155529));
    }

    public void RemoveNode(RackBase a)
    {
        this.BeginBatch(StringTable2.Get(-1952155441));
        this.nodes.Remove(a);
        this.EndBatch();
        this.host.GetAudioEngine().GetVariables().Notify(StringTable2.Get(-1952157404));
    }

    public void RefreshTimedNodes()
    {
        foreach (RackBase node in this.nodes)
        {
            (node as RackDocument).ResetAll();
        }
    }

    private IEnumerable<RoutableObject> GetAllObjects()
    {
        // Flattens every object of every rack, in rack order.
        return this.nodes.SelectMany((Func<RackBase, IEnumerable<RoutableObject>>) (a => (IEnumerable<RoutableObject>) a.GetObjects()));
    }

    private IEnumerable<Connection> GetAllConnections()
    {
        // Each rack supplies its routes through SortRoutes, and the results are concatenated in
        // rack order.
        return this.nodes.SelectMany<RackBase, Connection>((Func<RackBase, IEnumerable<Connection>>) (a => a.SortRoutes()));
    }

    public void BeginBatch(string a)
    {
        if (this.batchDepth == 0)
        {
            // The outermost batch opens a log scope that EndBatch closes.
            DebugLog.Error(StringTable2.Get(-1952155397), new object[1] { (object) a });
            DebugLog.BeginScope();
        }
        else
            DebugLog.Error(StringTable2.Get(-1952155497), new object[1] { (object) a });
        // A batch opened from inside a callback while EndBatch is running forces the current
        // update pass to be rerun.
        if (this.isEnding)
            this.restartRequested = true;
        ++this.batchDepth;
        // Nested calls only raise the depth; the snapshot below belongs to the outermost batch
        // alone.
        if (this.batchDepth != 1)
            return;
        this.host.SetSuspended(true);
        this.wasActive = this.isActive;
        if (this.isActive)
        {
            this.snapshotNodes = this.nodes.ToList<RackBase>();
            // Only objects that report CanRefresh at this moment are recorded as observers.
            this.snapshotObservers = this.GetAllObjects().Where<RoutableObject>((Func<RoutableObject, bool>) (a => a.CanRefresh())).ToList<RoutableObject>();
            this.snapshotConnections = this.GetAllConnections().ToList<Connection>();
        }
        else
        {
            this.snapshotNodes = new List<RackBase>();
            this.snapshotObservers = new List<RoutableObject>();
            this.snapshotConnections = new List<Connection>();
        }
        // Each connection keeps its old routing in the Previous fields and starts blank, so
        // routing rebuilt by the racks can later be compared against it.
        foreach (Connection o in this.snapshotConnections)
        {
            o.PreviousFlags = o.Flags;
            o.PreviousTarget = o.Target;
            o.PreviousPin = o.Pin;
            o.PreviousChannel = o.GetChannel();
            o.Flags = 0;
            o.Target = null;
            o.Pin = null;
        }
    }

    public void EndBatch()
    {
        // Inner EndBatch calls only unwind the depth; a batch opened and closed from a callback
        // during the update leaves the depth at one.
        if (this.batchDepth > 1)
        {
            --this.batchDepth;
        }
        else
        {
            long startTicks = this.engine.GetElapsedTicks();
            uint startMs = AudioEngine.SystemTimeMS();
            this.isEnding = true;
            this.failures = (List<AsyncOutcome>) null;
            HostController.GetInstance().GetAudioEngine().GetDispatcher().Flush();
            HostController.GetInstance().GetAudioEngine().GetAudioCore().Release();
            // Repeats until a pass completes; a pass returns false when a batch was begun during
            // its first phase.
            do
                ;
            while (!this.RunUpdatePass());
            this.pendingObservers.Clear();
            this.readyObservers.Clear();
            this.notifiedObservers.Clear();
            this.resolvedNodes.Clear();
            this.retiredNodes.Clear();
            this.snapshotNodes = (List<RackBase>) null;
            long endTicks = this.engine.GetElapsedTicks();
            long elapsedTicks = endTicks - startTicks;
            uint endMs = AudioEngine.SystemTimeMS();
            DebugLog.EndScope();
            // Logs elapsed ticks, end ticks and the millisecond difference; the unsigned
            // subtraction still yields the span if the millisecond counter wraps between the two
            // readings.
            DebugLog.Error(StringTable2.Get(-1952155471), new object[3] { (object) elapsedTicks, (object) endTicks, (object) (endMs - startMs) });
            HostController.GetInstance().NotifyObservers();
            // Depth and ending flag are reset before any collected failure is thrown, so a later
            // batch starts from a clean state.
            this.batchDepth = 0;
            this.isEnding = false;
            if (this.failures != null)
            {
                AggregateFailure failure = new AggregateFailure(this.failures);
                DebugLog.Info(StringTable2.Get(-1952155267), new object[1] { (object) failure.ToString() });
                throw failure;
            }
        }
    }

    /// <summary>
    /// Runs the action for every item even when some throw; each failure is stored with its item,
    /// and EndBatch throws them all as one AggregateFailure.
    /// </summary>
    private void InvokeEach<T>(IEnumerable<T> a, Action<T> b)
    {
        foreach (T obj in a)
        {
            try
            {
                b(obj);
            }
            catch (Exception ex)
            {
                if (this.failures == null)
                    this.failures = new List<AsyncOutcome>();
                this.failures.Add(new AsyncOutcome()
                {
                    Result = (object) obj,
                    Error = ex
                });
            }
        }
    }

    /// <summary>
    /// Returns false when restarted after the first phase, true once the whole reconciliation has
    /// run; the rack changes are diffed first, then objects, then connections.
    /// </summary>
    private bool RunUpdatePass()
    {
        this.restartRequested = false;
        this.inFirstPhase = true;
        this.InvokeEach<RackBase>((IEnumerable<RackBase>) this.nodes, (Action<RackBase>) (a => a.UpdateRouteStates()));
        // Added racks: present now but not in the snapshot, and only while active. Example:
        // snapshot {A,B}, nodes {B,C} gives {C}.
        List<RackBase> list1 = this.nodes.Where<RackBase>((Func<RackBase, bool>) (a => this.isActive && !this.snapshotNodes.Contains(a))).ToList<RackBase>();
        // Removed racks: in the snapshot but gone, or every snapshot rack when inactive. With the
        // example above this gives {A}.
        List<RackBase> list2 = this.snapshotNodes.Where<RackBase>((Func<RackBase, bool>) (a => !this.isActive || !this.nodes.Contains(a))).ToList<RackBase>();
        HostController.GetInstance().GetAudioEngine().GetDispatcher().Flush();
        // Skipping racks in retiredNodes keeps a rerun pass from calling OnReset twice on the same
        // rack.
        this.InvokeEach<RackBase>(list2.Where<RackBase>((Func<RackBase, bool>) (a => !this.retiredNodes.Contains(a))), (Action<RackBase>) (a => a.OnReset()));
        HostController.GetInstance().GetAudioEngine().GetDispatcher().Flush();
        this.InvokeEach<RackBase>(list1.Where<RackBase>((Func<RackBase, bool>) (a => !this.resolvedNodes.Contains(a))), (Action<RackBase>) (a =>
        {
          a.OnRoutesResolving();
          a.SetChangeBatch(this);
          a.SetPreserveState(true);
        }));
        this.InvokeEach<RackBase>(list2.Where<RackBase>((Func<RackBase, bool>) (a => !this.retiredNodes.Contains(a))), (Action<RackBase>) (a =>
        {
          a.OnStateSaving();
          a.SetPreserveState(false);
        }));
        // Every rack seen before or now rebuilds its routes, which sets the blanked connection
        // targets again.
        this.InvokeEach<RackBase>(this.nodes.Concat<RackBase>((IEnumerable<RackBase>) this.snapshotNodes).Distinct<RackBase>(), (Action<RackBase>) (a => a.RebuildRoutes()));
        List<RoutableObject> activeObservers = this.GetAllObjects().ToList<RoutableObject>();
        List<Connection> list3 = this.GetAllConnections().ToList<Connection>();
        // New observers: refreshable now but absent from the snapshot, and only while active.
        List<RoutableObject> list4 = activeObservers.Where<RoutableObject>((Func<RoutableObject, bool>) (a => this.isActive && a.CanRefresh() && !this.snapshotObservers.Contains(a))).ToList<RoutableObject>();
        // Gone observers: in the snapshot but no longer present, no longer refreshable, or every
        // one when inactive.
        List<RoutableObject> list5 = this.snapshotObservers.Where<RoutableObject>((Func<RoutableObject, bool>) (a => !this.isActive || !a.CanRefresh() || !activeObservers.Contains(a))).ToList<RoutableObject>();
        List<RoutableObject> list6 = activeObservers.Concat<RoutableObject>((IEnumerable<RoutableObject>) this.snapshotObservers).Distinct<RoutableObject>().ToList<RoutableObject>();
        List<Connection> list7 = list3.Concat<Connection>((IEnumerable<Connection>) this.snapshotConnections).Distinct<Connection>().ToList<Connection>();
        // Only connections whose target, pin or channel differ from the saved values are rerouted.
        List<Connection> list8 = list7.Where<Connection>((Func<Connection, bool>) (a => this.HasConnectionChanged(a))).ToList<Connection>();
        this.InvokeEach<RoutableObject>(list6.Where<RoutableObject>((Func<RoutableObject, bool>) (a => !this.notifiedObservers.Contains(a))), (Action<RoutableObject>) (a => a.OnChanging()));
        this.InvokeEach<RoutableObject>(list4.Where<RoutableObject>((Func<RoutableObject, bool>) (a => !this.pendingObservers.Contains(a))), (Action<RoutableObject>) (a => a.Enable()));
        this.InvokeEach<RoutableObject>(list5.Where<RoutableObject>((Func<RoutableObject, bool>) (a => !this.readyObservers.Contains(a))), (Action<RoutableObject>) (a => a.OnUpdated()));
        // A batch begun during the callbacks above means state may have changed, so the items
        // handled so far are recorded and the pass starts over.
        if (this.restartRequested)
        {
            this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list6, (Action<RoutableObject>) (a => this.notifiedObservers.Add(a)));
            this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list4, (Action<RoutableObject>) (a => this.pendingObservers.Add(a)));
            this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list5, (Action<RoutableObject>) (a => this.readyObservers.Add(a)));
            this.InvokeEach<RackBase>((IEnumerable<RackBase>) list1, (Action<RackBase>) (a => this.resolvedNodes.Add(a)));
            this.InvokeEach<RackBase>((IEnumerable<RackBase>) list2, (Action<RackBase>) (a => this.retiredNodes.Add(a)));
            return false;
        }
        this.inFirstPhase = false;
        // The later phase runs only in a pass that will finish, with inFirstPhase cleared.
        if (list4.Any<RoutableObject>() || list5.Any<RoutableObject>())
            this.engine.Release();
        this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list6, (Action<RoutableObject>) (a => a.OnStarting()));
        // Visit marks are cleared from all current and snapshot connections so the traversal below
        // starts unmarked.
        this.InvokeEach<Connection>((IEnumerable<Connection>) list7, (Action<Connection>) (a => a.Flags &= ~(NodeFlags.Visited | NodeFlags.Visiting)));
        this.hostsByRack.Clear();
        foreach (RackHost2 pr in list6.OfType<RackHost2>())
        {
            Rack rack = pr.GetLoadedRack();
            if (rack != null)
            {
                if (!this.hostsByRack.TryGetValue(rack, out List<RackHost2> hosts))
                {
                    hosts = new List<RackHost2>();
                    this.hostsByRack.Add(rack, hosts);
                }
                hosts.Add(pr);
            }
        }
        // Depth-first walk from every observer's routes; connections reached again while still on
        // the walk stack are marked Feedback.
        foreach (RoutableObject observer in list6)
        {
            foreach (Connection o in observer.GetRoutes())
                this.VisitConnection(o);
        }
        this.hostsByRack.Clear();
        // Feedback connections from now and the snapshot, whether or not their routing changed.
        List<Connection> list9 = list3.Concat<Connection>((IEnumerable<Connection>) this.snapshotConnections).Distinct<Connection>().Where<Connection>((Func<Connection, bool>) (a => (a.Flags & NodeFlags.Feedback) != 0)).ToList<Connection>();
        bool subscriptionChanged = false;
        // Feedback connections with an old target are disconnected before the other changes;
        // Commit and OnDisconnected follow only if at least one was.
        this.InvokeEach<Connection>(list9.Where<Connection>((Func<Connection, bool>) (a => a.PreviousTarget != null)), (Action<Connection>) (a =>
        {
          a.OnDisconnecting(a.PreviousChannel, a.PreviousTarget, a.PreviousPin);
          subscriptionChanged = true;
        }));
        if (subscriptionChanged)
        {
            this.engine.Commit();
            this.InvokeEach<Connection>(list9.Where<Connection>((Func<Connection, bool>) (a => a.PreviousTarget != null)), (Action<Connection>) (a => a.OnDisconnected(a.PreviousChannel, a.PreviousTarget, a.PreviousPin)));
        }
        // Changed non-feedback connections are taken down here and finished in OnDisconnected
        // after OnPrepare.
        this.InvokeEach<Connection>(list8.Where<Connection>((Func<Connection, bool>) (a => (a.Flags & NodeFlags.Feedback) == 0 && a.PreviousTarget != null)), (Action<Connection>) (a => a.OnDisconnecting(a.PreviousChannel, a.PreviousTarget, a.PreviousPin)));
        this.engine.Release();
        // New routes are connected in reverse of the gathered connection order.
        this.InvokeEach<Connection>(list8.Where<Connection>((Func<Connection, bool>) (a => (a.Flags & NodeFlags.Feedback) == 0 && a.Target != null)).Reverse<Connection>(), (Action<Connection>) (a => a.OnConnected(a.GetChannel(), a.Target, a.Pin)));
        this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list6, (Action<RoutableObject>) (a => a.OnConnectionsChanged()));
        this.engine.Commit();
        this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list6, (Action<RoutableObject>) (a => a.OnPrepare()));
        this.InvokeEach<Connection>(list8.Where<Connection>((Func<Connection, bool>) (a => (a.Flags & NodeFlags.Feedback) == 0 && a.PreviousTarget != null)), (Action<Connection>) (a => a.OnDisconnected(a.PreviousChannel, a.PreviousTarget, a.PreviousPin)));
        // Feedback connections are reconnected only after the other changes have been committed.
        this.InvokeEach<Connection>(list9.Where<Connection>((Func<Connection, bool>) (a => a.Target != null)), (Action<Connection>) (a => a.OnConnected(a.GetChannel(), a.Target, a.Pin)));
        this.engine.Commit();
        this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list6, (Action<RoutableObject>) (a => a.OnUnprepare()));
        this.engine.Release();
        this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list4, (Action<RoutableObject>) (a => a.OnReset()));
        this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list5, (Action<RoutableObject>) (a => a.Disable()));
        if (list4.Any<RoutableObject>() || list5.Any<RoutableObject>())
            this.engine.Release();
        this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list5, (Action<RoutableObject>) (a => a.OnSaving()));
        if (list5.Any<RoutableObject>())
            this.engine.Release();
        this.InvokeEach<RoutableObject>((IEnumerable<RoutableObject>) list6, (Action<RoutableObject>) (a => a.OnRecording()));
        // Previous target, pin and flags are reset once all disconnect callbacks have used them.
        foreach (Connection connection in list7)
        {
            connection.PreviousPin = null;
            connection.PreviousTarget = null;
            connection.PreviousFlags = 0;
        }
        // Removed racks receive OnStateLoaded and added racks OnRoutesResolved, after every object
        // and connection callback.
        this.InvokeEach<RackBase>((IEnumerable<RackBase>) list2, (Action<RackBase>) (a => a.OnStateLoaded()));
        this.InvokeEach<RackBase>((IEnumerable<RackBase>) list1, (Action<RackBase>) (a => a.OnRoutesResolved()));
        if (list2.Any<RackBase>())
        {
            this.engine.Release();
            this.InvokeEach<RackBase>((IEnumerable<RackBase>) list2, (Action<RackBase>) (a =>
            {
              a.OnChannelChanged();
              a.SetChangeBatch(null);
            }));
        }
        // Snapshot observers that disappeared and are marked are given OnAfterLoad, detached from
        // their host and unmarked.
        this.InvokeEach<RoutableObject>(this.snapshotObservers.Where<RoutableObject>((Func<RoutableObject, bool>) (a => !activeObservers.Contains(a) && a.IsMarked)), (Action<RoutableObject>) (a =>
        {
          a.OnAfterLoad();
          a.SetHost(null);
          a.IsMarked = false;
        }));
        // The host is resumed only after all callbacks above; added racks then receive
        // OnDisposing.
        this.snapshotObservers = (List<RoutableObject>) null;
        this.snapshotConnections = (List<Connection>) null;
        this.engine.Release();
        this.host.SetSuspended(false);
        this.InvokeEach<RackBase>((IEnumerable<RackBase>) list1, (Action<RackBase>) (a => a.OnDisposing()));
        return true;
    }

    private bool HasConnectionChanged(Connection a)
    {
        // Targets are compared by reference. Example: same target and pin, channel 2 against
        // previous 1, counts as changed; a target left null after rebuilding, against an old one,
        // also counts.
        return (object) a.Target != (object) a.PreviousTarget || a.Pin != a.PreviousPin || a.GetChannel() != a.PreviousChannel;
    }

    private void VisitConnection(Connection a)
    {
        // A Visited connection is never walked again, which bounds the traversal on cyclic
        // routing.
        if ((a.Flags & NodeFlags.Visited) != 0)
            return;
        // Reaching a connection still marked Visiting means a cycle through it, so it is flagged
        // Feedback and closed.
        if ((a.Flags & NodeFlags.Visiting) != 0)
        {
            a.Flags = a.Flags | NodeFlags.Visited | NodeFlags.Feedback;
        }
        else
        {
            a.Flags = a.Flags | NodeFlags.Visiting;
            if (a.Target != null)
            {
                foreach (Connection o in this.GetConnectionsOf(a.Target))
                    this.VisitConnection(o);
            }
            // Old targets are walked too, so cycles that existed before the batch are also found.
            if (a.PreviousTarget != null)
            {
                foreach (Connection w in this.GetConnectionsOf(a.PreviousTarget))
                    this.VisitConnection(w);
            }
            a.Flags = a.Flags & ~NodeFlags.Visiting;
            a.Flags = a.Flags | NodeFlags.Visited;
        }
    }

    private IEnumerable<Connection> GetConnectionsOf(RoutableObject a)
    {
        foreach (Connection o in a.GetRoutes())
            yield return o;
        // Hosts that loaded the same rack share routing, so their routes are followed as if they
        // were this host's own.
        if (a is RackHost2 rackHost)
        {
            Rack rack = rackHost.GetLoadedRack();
            if (rack != null && this.hostsByRack.TryGetValue(rack, out List<RackHost2> source))
            {
                foreach (RackHost2 that in source)
                {
                    if (!object.ReferenceEquals((object) that, (object) rackHost))
                    {
                        foreach (Connection connection in that.GetRoutes())
                            yield return connection;
                    }
                }
            }
        }
    }

    public int NodeCount()
    {
        return this.nodes.Count;
    }

    // Log lines held back until Flush hands them to the host's log
    private List<string> pendingMessages = new List<string>();

    public void Append(string message)
    {
        this.pendingMessages.Add(message);
    }

    public void Flush()
    {
        // The buffer is replaced before logging, so lines appended while LogMessage runs go to the
        // new list and wait for the next Flush.
        List<string> messages = this.pendingMessages;
        this.pendingMessages = new List<string>();
        foreach (string message in messages)
            this.host.LogMessage(message);
    }

    /// <summary>
    /// Read through the variable registered in the constructor; it reports the current number of
    /// racks.
    /// </summary>
    private string GetNodeCountText()
    {
        return this.nodes.Count.ToString();
    }
}
