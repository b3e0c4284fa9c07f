/*
 * Holds a rack's ordered list of routable objects and the routes between them. Hooks on the
 * observable list keep a kind-and-name index, the nested-host list, unique ids and display order
 * in step with every insert, remove and move. Those hooks also configure or release objects,
 * depending on whether the rack is active. RebuildRoutes resolves each route's target and ports,
 * flags broken routes and breaks cycles, and SortRoutes orders routes so that upstream ones come
 * first. A modified flag, filtered by ModifiedBehaviour and a suppression counter, notifies
 * registered handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cantabile.Racks;
using PetaJson;

public abstract class RackBase : IJsonLoading, IJsonLoaded
{
	/// <summary>
	/// A route carrying any of these flags gets no resolved target. Cyclic is included but the
	/// Visited and Visiting marks are not, so a route flagged as a cycle stops being followed.
	/// </summary>
	private const NodeFlags ErrorFlags = NodeFlags.Cyclic | NodeFlags.SourcePortMissing | NodeFlags.TargetMissing | NodeFlags.TargetPortMissing | NodeFlags.SourceUnavailable | NodeFlags.TargetUnavailable | NodeFlags.Disabled;

	private string _guid;
	private MetronomeSettings _activationContext;
	private string _savingVersion;
	private bool _isModified;
	private bool _preserveState;
	private ReactiveScheduler _changeBatch;
	private bool _loading;
	private Action _modified;
	private int _modifiedSuppress;

	public abstract string RoutableName { get; }

	[Configurable("nextUniqueID")]
	public int NextUniqueId = 1;

	internal List<RackHost2> NestedObjects = new List<RackHost2>();

	[Configurable("objects", IsRequired = true)]
	private ObservableList2<RoutableObject> _objects = new ObservableList2<RoutableObject>();

	/// <summary>
	/// Kept in step with _objects by the insert, remove and rename hooks; FindObject and
	/// EnsureUniqueKey read it.
	/// </summary>
	private Dictionary<Tuple<RoutableObjectKind, string>, RoutableObject> _objectsByName = new Dictionary<Tuple<RoutableObjectKind, string>, RoutableObject>();

	[Configurable("modifiedBehaviour")]
	private ModifiedBehaviour _modifiedBehaviour = ModifiedBehaviour.SignificantChanges;

	public RackBase()
	{
		// The hooks are installed in the constructor so that every later insert, remove and move
		// passes through them; each instance also gets a fresh GUID.
		_objects.BeforeInsert = OnObjectAdding;
		_objects.AfterInsert = OnObjectAdded;
		_objects.BeforeRemove = OnObjectDisposing;
		_objects.AfterRemove = OnObjectRemoved;
		_objects.Moved = OnObjectMoved;
		_guid = Guid.NewGuid().ToString();
	}

	public bool IsAdaRack()
	{
		return this is Rack;
	}

	public bool IsOrderedRack()
	{
		return this is SongProject;
	}

	public string GetInstanceGuid()
	{
		return _guid;
	}

	public MetronomeSettings GetActivationContext()
	{
		return _activationContext;
	}

	internal void SetActivationContext(MetronomeSettings context)
	{
		_activationContext = context;
	}

	public void Activate(MetronomeSettings context, IActivationListener listener)
	{
		_activationContext = context;
		// n counts the objects whose OnConfigured has returned. On failure only those get
		// OnAfterLoad, the context is cleared and the exception is rethrown; for example, if the
		// third object throws, the first two are released.
		int n=0;
		try
		{
			for (int i=0; i<_objects.Count; i++)
			{
				if (listener != null)
				{
					listener.OnObjectActivating(_objects[i]);
				}
				_objects[i].IsMarked=false;
				_objects[i].OnConfigured();
				n = i + 1;

				if (listener != null)
				{
					listener.OnObjectActivated(_objects[i]);
				}
			}
		}
		catch
		{
			for (int i=0; i<n; i++)
			{
				_objects[i].OnAfterLoad();
			}
			_activationContext = null;
			throw;
		}
		OnActivationCompleted();
	}

	public void Deactivate()
	{
		OnDeactivating();

		foreach (var i in _objects)
		{
			i.OnAfterLoad();
		}

		_activationContext = null;
	}

	public virtual bool CanActivate()
	{
		return true;
	}

	public virtual bool CanDeactivate()
	{
		return true;
	}

	public virtual bool IncludesEmbeddedObjects()
	{
		return true;
	}

	/// <summary>
	/// Runs before insertion: EnsureUniqueKey throws InvalidOperationException if the kind and name
	/// are already taken, and RecordChange opens a batch that NotifyContentChanged in OnObjectAdded
	/// closes.
	/// </summary>
	internal virtual void OnObjectAdding(int index, RoutableObject item)
	{
		IndexAllocator.FindFreeIndex(ref item.UniqueId, ref NextUniqueId, Enumerable.Select(_objects, a=>a.UniqueId));
		EnsureUniqueKey(item.GetKind(), item.ReadName());
		RecordChange(StringTable2.Get(-1952155094));
	}

	internal virtual void OnObjectAdded(int index, RoutableObject item)
	{
		if (item is RackHost2)
		{
			NestedObjects.Add((RackHost2)item);
		}
		_objectsByName.Add(new Tuple<RoutableObjectKind, string>(item.GetKind(), item.ReadName()), item);
		item.SetHost(this);
		// An object added to a rack that is already active is configured at once, just as Activate
		// does for existing objects.
		if (_activationContext != null)
		{
			item.IsMarked=false;
			item.OnConfigured();
		}
		NotifyContentChanged();
		UpdateDisplayOrders();
	}

	internal virtual void OnObjectDisposing(int index, RoutableObject item)
	{
		RecordChange(StringTable2.Get(-1952154925));
		item.OnBeforeSave();
	}

	internal virtual void OnObjectRemoved(int index, RoutableObject item)
	{
		if (item is RackHost2)
		{
			NestedObjects.Remove((RackHost2)item);
		}
		_objectsByName.Remove(new Tuple<RoutableObjectKind, string>(item.GetKind(), item.ReadName()));
		// While a change batch is attached, a removed object is only marked; without a batch it is
		// released immediately.
		if (_changeBatch != null)
		{
			item.IsMarked=true;
		}
		else
		{
			item.OnAfterLoad();
		}

		NotifyContentChanged();
		UpdateDisplayOrders();
	}

	/// <summary>
	/// Each host gets its index in the full object list, not its rank among hosts: with hosts at 0
	/// and 2 and a plain object at 1, the hosts get display orders 0 and 2.
	/// </summary>
	private void UpdateDisplayOrders()
	{
		// Only significant for ordered racks
		if (this is SongProject)
		{
			for (int i = 0; i < _objects.Count; i++)
			{
				var host = _objects[i] as RackHost2;
				if (host != null)
				{
					host.SetDisplayOrder(i);
				}
			}
		}
	}

	internal virtual void OnObjectMoved(int oldIndex, int newIndex)
	{
		UpdateDisplayOrders();
	}

	/// <summary>
	/// The old key is removed before the new one is added, and Add throws if another object of the
	/// same kind already holds the new name.
	/// </summary>
	internal virtual void OnObjectRenamed(RoutableObject item, string oldName)
	{
		_objectsByName.Remove(new Tuple<RoutableObjectKind, string>(item.GetKind(), oldName));
		_objectsByName.Add(new Tuple<RoutableObjectKind, string>(item.GetKind(), item.ReadName()), item);
	}

	internal virtual void OnRouteAdding(RoutableObject item, int index, Connection route)
	{
		RecordChange(StringTable2.Get(-1952154887));
	}

	internal virtual void OnRouteAdded(RoutableObject item, int index, Connection route)
	{
		NotifyContentChanged();
	}

	internal virtual void OnRouteRemoving(RoutableObject item, int index, Connection route)
	{
		RecordChange(StringTable2.Get(-1952154905));
	}

	internal virtual void OnRouteRemoved(RoutableObject item, int index, Connection route)
	{
		NotifyContentChanged();
	}

	internal virtual void OnRouteMoved(RoutableObject item, int oldIndex, int newIndex)
	{
	}

	/// <summary>
	/// The getter always returns the running application's version, while the setter keeps the
	/// assigned value for GetSavedVersion.
	/// </summary>
	[Configurable("savedByVersion")]
	public string SavingVersion
	{
		get {return AppInfo.GetFullVersion();}
		set {_savingVersion=value;}
	}

	public string GetSavedVersion()
	{
		return _savingVersion;
	}

	public IEnumerable<RackHost2> GetEnabledNestedObjects()
	{
		return NestedObjects.Where(x=>x.IsEmbedded());
	}

	public IEnumerable<RackHost2> GetEmbeddedObjects()
	{
		if (IncludesEmbeddedObjects())
		{
			return NestedObjects.Where(x=>x.IsExternal());
		}
		else
		{
			return Enumerable.Empty<RackHost2>();
		}
	}

	/// <summary>
	/// An observable collection of all top-level objects
	/// </summary>
	public ObservableList2<RoutableObject> GetObjects()
	{
		return _objects;
	}

	/// <summary>
	/// Walks the top-level objects and, through each host that has an embedded rack, that rack's
	/// objects, recursively.
	/// </summary>
	public IEnumerable<RoutableObject> GetAllObjects()
	{
		return EnumerableExtensions2.DescendRecursive<RoutableObject>(_objects, x =>
		{
			var host = x as RackHost2;
			if (host != null && host.EmbeddedRack != null)
				return host.EmbeddedRack.GetObjects();
			return null;
		});
	}

	public void EnsureUniqueKey(RoutableObjectKind kind, string name)
	{
		if (FindObject(kind, name) != null)
			throw new InvalidOperationException(string.Format(StringTable2.Get(-1952154990), name, kind.ToString()));
	}

	/// <summary>
	/// Gets the object with a particular kind and name (or null if no such object)
	/// </summary>
	public virtual RoutableObject FindObject(RoutableObjectKind kind, string name)
	{
		RoutableObject p;
		if (_objectsByName.TryGetValue(new Tuple<RoutableObjectKind, string>(kind, name), out p))
		{
			return p;
		}
		else
		{
			return null;
		}
	}

	public bool IsModifiedFlag()
	{
		return _isModified;
	}

	/// <summary>
	/// Covers only the routes of top-level objects, not those of objects inside embedded racks.
	/// </summary>
	public IEnumerable<Connection> GetAllRoutes()
	{
		foreach (var obj in GetObjects())
		{
			foreach (var route in obj.GetRoutes())
			{
				yield return route;
			}
		}
	}

	/// <summary>
	/// Groups resolved routes by target and runs a depth-first walk from objects that have no
	/// resolved outgoing route. A target's incoming routes are emitted after their sources have
	/// been visited, and unresolved routes go last. Example: with A→B and B→C resolved, the walk
	/// starts at C, recurses to B and then A, and yields A→B before B→C.
	/// </summary>
	public List<Connection> SortRoutes()
	{
		var routesByObject = new Dictionary<RoutableObject, List<Connection>>();
		var unresolved = new List<Connection>();
		foreach (var route in GetAllRoutes())
		{
			if (route.ResolvedTarget != null)
			{
				List<Connection> list;
				if (!routesByObject.TryGetValue(route.ResolvedTarget, out list))
				{
					list = new List<Connection>();
					routesByObject.Add(route.ResolvedTarget, list);
				}
				list.Add(route);
			}
			else
			{
				unresolved.Add(route);
			}
		}

		var result = new List<Connection>();
		var visited = new HashSet<RoutableObject>();
		Action<RoutableObject> visit = null;
		visit = obj =>
		{
			if (visited.Contains(obj))
				return;
			visited.Add(obj);
			List<Connection> routes;
			if (routesByObject.TryGetValue(obj, out routes))
			{
				foreach (var r in routes)
				{
					visit(r.GetSource());
				}
				result.AddRange(routes);
			}
		};

		// Start from objects that don't feed anything
		foreach (var obj in GetObjects().Where(x=>!x.GetRoutes().Any(r=>r.ResolvedTarget != null)))
		{
			visit(obj);
		}

		result.AddRange(unresolved);
		return result;
	}

	protected virtual void OnActivationCompleted()
	{
	}

	protected virtual void OnDeactivating()
	{
	}

	internal virtual void OnRoutesResolving()
	{
	}

	internal virtual void OnRoutesResolved()
	{
	}

	internal virtual void OnStateSaving()
	{
	}

	internal virtual void OnStateLoaded()
	{
	}

	internal virtual void OnChannelChanged()
	{
	}

	internal virtual void OnDisposing()
	{
	}

	internal virtual void OnReset()
	{
	}

	internal void SetPreserveState(bool value)
	{
		_preserveState = value;
	}

	internal void SetChangeBatch(ReactiveScheduler batch)
	{
		_changeBatch = batch;
	}

	public ReactiveScheduler GetChangeBatch()
	{
		return _changeBatch;
	}

	protected void RunInBatch(Action action)
	{
		if (_changeBatch == null)
		{
			action();
			return;
		}
		var batch = _changeBatch;
		batch.Deactivate();
		action();
		batch.Activate();
	}

	public bool GetPreserveState()
	{
		return _preserveState;
	}

	public void RecordChange(string description)
	{
		if (_changeBatch != null)
		{
			_changeBatch.BeginBatch(description);
		}
	}

	/// <summary>
	/// With a batch attached, RecordChange and this method begin and end it. Without one nothing is
	/// recorded, and the solo groups are recomputed at once.
	/// </summary>
	public void NotifyContentChanged()
	{
		if (_changeBatch != null)
		{
			_changeBatch.EndBatch();
			return;
		}
		UpdateRouteStates();
	}

	/// <summary>
	/// Each route is rebuilt from scratch. A disabled route or muted source, a missing target, a
	/// target that CanMerge, a missing port label, or a source or target that cannot refresh each
	/// add a flag. Only a route with no error flag gets ResolvedTarget.
	/// </summary>
	internal void RebuildRoutes()
	{
		RoutableObject target;
		string targetPort, sourcePort;

		// Resolve each route
		foreach (var route in GetAllRoutes())
		{
			route.Flags = NodeFlags.None;
			route.ResolvedTarget = null;
			route.ResolvedTargetPort = null;

			if (!route.Enabled || route.GetSource().GetGroup() == ActionKind.Muted)
			{
				route.Flags |= NodeFlags.Disabled;
			}

			target = FindObject(route.GetTargetKind(), route.GetTargetName());
			if (target == null)
			{
				route.Flags |= NodeFlags.TargetMissing;
			}
			else if (target.CanMerge())
			{
				route.Flags |= NodeFlags.Disabled;
			}

			targetPort = null;
			sourcePort = null;
			// MIDI routes use the target's output label and the source's input label; other routes
			// use the auxiliary and port labels. A null label marks the port as missing.
			if (route is MidiRoute)
			{
				if (target != null)
				{
					targetPort = target.GetOutputLabel(route.GetTargetPort());
				}
				sourcePort = route.GetSource().GetInputLabel(route.GetSourcePort());
			}
			else
			{
				if (target != null)
				{
					targetPort = target.GetAuxiliaryLabel(route.GetTargetPort());
				}
				sourcePort = route.GetSource().GetPortLabel(route.GetSourcePort());
			}

			if (sourcePort == null)
			{
				route.Flags |= NodeFlags.SourcePortMissing;
			}
			if (targetPort == null)
			{
				route.Flags |= NodeFlags.TargetPortMissing;
			}

			// Pick up renamed ports
			bool renamed = false;
			if (sourcePort != null && route.GetSourcePort() != sourcePort)
			{
				route.SourcePortName = sourcePort;
				renamed = true;
			}
			if (targetPort != null && route.GetTargetPort() != targetPort)
			{
				route.TargetPortName = targetPort;
				renamed = true;
			}
			// A label that differs from the stored name is written back, and OnPortsRenamed runs
			// once even if both ends changed.
			if (renamed)
			{
				route.OnPortsRenamed();
			}

			if (!route.GetSource().CanRefresh())
			{
				route.Flags |= NodeFlags.SourceUnavailable;
			}
			if (target != null && !target.CanRefresh())
			{
				route.Flags |= NodeFlags.TargetUnavailable;
			}

			if ((route.Flags & ErrorFlags) == 0)
			{
				route.ResolvedTarget = target;
				route.ResolvedTargetPort = route.GetTargetPort();
			}
		}

		// Break cycles
		bool again = true;
		// Each pass that finds a cycle flags one route Cyclic, which is an error flag, then starts
		// again with cleared visit marks; the loop ends after a full pass finds no cycle.
		while (again)
		{
			ClearVisitFlags();
			again = false;
			foreach (var route in GetObjects().SelectMany(x=>x.GetRoutes()))
			{
				if (CheckForCycle(route))
				{
					again = true;
					break;
				}
			}
		}

		// Unless preserve state is on, every route loses its resolved target once UpdateState has
		// run; routes with an error flag always lose it.
		foreach (var route in GetAllRoutes())
		{
			route.UpdateState();
			if (!_preserveState || (route.Flags & ErrorFlags) != 0)
			{
				route.ResolvedTarget = null;
				route.ResolvedTargetPort = null;
			}
		}
	}

	/// <summary>
	/// Depth-first search over routes: Visiting marks the current path and Visited marks finished
	/// routes. Example: r1 runs from X to Y and r2 from Y back to X, so r1 is reached again while
	/// still Visiting and is flagged Cyclic. On the next pass r1 is not followed, so both routes
	/// finish without a cycle. Routes with error flags are never followed, so a null ResolvedTarget
	/// is not dereferenced.
	/// </summary>
	private bool CheckForCycle(Connection route)
	{
		// Already checked?
		if ((route.Flags & NodeFlags.Visited) != 0)
		{
			return false;
		}

		// Reached again while still being visited, so it's a cycle
		if ((route.Flags & NodeFlags.Visiting) != 0)
		{
			route.Flags |= NodeFlags.Visited | NodeFlags.Cyclic;
			Console.WriteLine(StringTable2.Get(-1952154791), new object[] { route.GetSource().ReadName(), route.GetSourcePort(), route.GetTargetName(), route.GetTargetPort() });
			return true;
		}

		if ((route.Flags & ErrorFlags) == 0)
		{
			route.Flags |= NodeFlags.Visiting;
			foreach (var downstream in route.ResolvedTarget.GetRoutes())
			{
				// On a hit, the Visiting marks along this path stay set; ClearVisitFlags removes
				// them before the next pass.
				if (CheckForCycle(downstream))
				{
					return true;
				}
			}
			route.Flags &= ~NodeFlags.Visiting;
		}

		route.Flags |= NodeFlags.Visited;
		return false;
	}

	private void ClearVisitFlags()
	{
		foreach (var route in GetAllRoutes())
		{
			route.Flags &= ~(NodeFlags.Visited | NodeFlags.Visiting);
		}
	}

	/// <summary>
	/// Opens a change record, raises the loading flag and empties the object list before subclasses
	/// react in OnLoadingCleared.
	/// </summary>
	void IJsonLoading.OnJsonLoading(IJsonReader reader)
	{
		RecordChange(StringTable2.Get(-1952154776));
		_loading = true;

		// Clear existing objects
		_objects.Clear();

		OnLoadingCleared();
	}

	void IJsonLoaded.OnJsonLoaded(IJsonReader reader)
	{
		// Completion runs with modification suppressed, so MarkModified calls made during
		// OnLoadCompleted return early; the default override then commits, so the rack ends a load
		// unmodified.
		RunSuspended(() =>
		{
			_loading = false;
			OnLoadCompleted();
		});
	}

	protected virtual void OnLoadingCleared()
	{
	}

	protected virtual void OnLoadCompleted()
	{
		NotifyContentChanged();
		CommitModified();
	}

	public bool IsLoading()
	{
		return _loading;
	}

	/// <summary>
	/// Lock-free update: if another thread replaces _modified between the read and CompareExchange,
	/// the loop retries with the newer delegate. RemoveModifiedHandler works the same way.
	/// </summary>
	public void AddModifiedHandler(Action action)
	{
		var d =_modified;
		Action original;
		do
		{
			original = d;
			var v2 = (Action) Delegate.Combine(original,action);
			d = Interlocked.CompareExchange(ref _modified, v2, original);
		} while (d != original);
	}

	public void RemoveModifiedHandler(Action action)
	{
		var d =_modified;
		Action original;
		do
		{
			original = d;
			var v2 = (Action) Delegate.Remove(original,action);
			d = Interlocked.CompareExchange(ref _modified, v2, original);
		} while (d != original);
	}

	public void CommitModified()
	{
		if (_isModified)
		{
			DebugLog.Error(StringTable2.Get(-1952154866), new object[] { RoutableName });
			_isModified=false;
			var d = _modified;
			if (d!=null)
				d();
		}
	}

	/// <summary>
	/// Only the change from unmodified to modified notifies handlers; calls made while already
	/// modified or while suppressed do nothing. AnyChange has no case in the switch, so under it
	/// every change marks the rack.
	/// </summary>
	public virtual void MarkModified(bool rebuild, ModifySource modifiedSource)
	{
		if (_modifiedSuppress > 0 || GetModifiedBehaviour()==ModifiedBehaviour.Never)
			return;

		if (!_isModified)
		{
			switch (GetModifiedBehaviour())
			{
				case ModifiedBehaviour.Never:
					return;

				case ModifiedBehaviour.SignificantChanges:
					// Sources ranked below SignificantBase, and any change while a binding is
					// dispatching, are ignored under this setting.
					if (modifiedSource < ModifySource.SignificantBase || ParameterBinding.IsDispatching())
						return;
					break;

				case ModifiedBehaviour.AnyChangeExceptViaBindings:
					if (ParameterBinding.IsDispatching())
						return;
					break;

				case ModifiedBehaviour.Always:
					break;
			}

			DebugLog.Error(StringTable2.Get(-1952154837), new object[] { RoutableName, modifiedSource });
			_isModified = true;
			var d = _modified;
			if (d!=null)
				d();
		}
	}

	public bool IsSuspended()
	{
		return _modifiedSuppress > 0;
	}

	/// <summary>
	/// The counter nests, so suppression lasts until the outermost RunSuspended returns, even if an
	/// exception is thrown.
	/// </summary>
	public void RunSuspended(Action action)
	{
		_modifiedSuppress++;
		try
		{
			action();
		}
		finally
		{
			_modifiedSuppress--;
		}
	}

	public virtual ActivityState GetStoragePath()
	{
		return HostController.GetInstance().GetAudioEngine().GetAudioCore().GetInputPeaks();
	}

	public virtual ActivityState GetTemplatePath()
	{
		return HostController.GetInstance().GetAudioEngine().GetAudioCore().GetOutputPeaks();
	}

	public ModifiedBehaviour GetModifiedBehaviour()
	{
		return _modifiedBehaviour;
	}

	/// <summary>
	/// Switches to AnyChange for a moment so that changing the setting itself marks the rack
	/// modified, whatever the old or new value. This has no effect if the rack is already modified
	/// or suppressed.
	/// </summary>
	public void SetModifiedBehaviour(ModifiedBehaviour value)
	{
		if (_modifiedBehaviour == value)
			return;
		_modifiedBehaviour = ModifiedBehaviour.AnyChange;
		MarkModified(true, ModifySource.ModifiedBehaviour);
		_modifiedBehaviour = value;
	}

	/// <summary>
	/// Example: three objects have solo control and only the second is soloed, so it becomes Soloed
	/// and the other two Muted; if none is soloed, all three are Unsoloed. A Muted source disables
	/// its routes in RebuildRoutes.
	/// </summary>
	internal void UpdateRouteStates()
	{
		var routables = GetObjects().OfType<IPluginHostRoutable>();
		bool anySoloed = routables.Any(x=>x.GetSoloEnabled() && x.GetSoloControlEnabled());
		foreach (var i in GetObjects())
		{
			var routable = i as IPluginHostRoutable;
			if (routable != null)
			{
				if (routable.GetSoloControlEnabled())
				{
					if (anySoloed)
					{
						i.SetGroup(routable.GetSoloEnabled() ? ActionKind.Soloed : ActionKind.Muted);
					}
					else
					{
						i.SetGroup(ActionKind.Unsoloed);
					}
				}
				else
				{
					i.SetGroup(ActionKind.None);
				}
			}
			else
			{
				i.SetGroup(ActionKind.None);
			}
		}
	}

	/// <summary>
	/// Solo is exclusive: the target receives value and every other routable is cleared, so passing
	/// false unsolos everything.
	/// </summary>
	public void SetExclusiveEnabled(IPluginHostRoutable target, bool value)
	{
		RecordChange(StringTable2.Get(-1952154680));
		EnumerableExtensions2.ForEach<IPluginHostRoutable>(GetObjects().OfType<IPluginHostRoutable>(), x=>x.SetSoloEnabled(x == target ? value : false));
		NotifyContentChanged();
	}
}
