/*
 * Base class for rack objects that can be routed. It owns a list of connections whose sources feed
 * it, plus a name, color, display and enabled state, and a host rack. Hooks on the route list give
 * each new connection a unique id, attach it to this object, and forward add, remove and move
 * events to the host when one is set. Notification subscribers are held in delegate fields updated
 * with compare-and-swap loops. JSON writing emits a "kind" key, and the registered reader uses
 * that key to create the matching subclass through GetObjectType.
 */
using Cantabile;
using Cantabile.Racks;
using PetaJson;
using System;
using System.Collections.Generic;
using System.Linq;

public abstract class RoutableObject : IJsonWriting, ColorTarget
{
	// Constructor
	public RoutableObject()
	{
		// This hook runs before the item enters the list. The route's UniqueId and this object's
		// NextUniqueId are passed by reference to the allocator, with the ids already in the list
		// as the set to avoid.
		this.m_routesList.BeforeInsert = (index, item) =>
		{
			IndexAllocator.FindFreeIndex(ref item.UniqueId, ref NextUniqueId, m_routesList.Select(x => x.UniqueId));

			// Fire view-model change notifications
			if (GetHost() != null)
				GetHost().OnRouteAdding(this, index, item);
		};

		// The route is attached before the host is notified, so the host sees it already bound to
		// this object.
		this.m_routesList.AfterInsert = (index, item) =>
		{
			// Let object know it's been attached
			item.AttachTo(this);

			// Fire view-model change notifications
			if (GetHost() != null)
				GetHost().OnRouteAdded(this, index, item);
		};

		this.m_routesList.BeforeRemove = (index, item) =>
		{
			if (GetHost() != null)
				GetHost().OnRouteRemoving(this, index, item);
		};

		// This is the reverse of the insert order: the route stays attached to this object while
		// the host handles its removal, and it is detached afterwards.
		this.m_routesList.AfterRemove = (index, item) =>
		{
			// Fire view model notifications
			if (GetHost() != null)
				GetHost().OnRouteRemoved(this, index, item);

			// Let objects know they've been removed
			item.AttachTo( null );
		};

		this.m_routesList.Moved = (from, to) =>
		{
			if (GetHost() != null)
				GetHost().OnRouteMoved( this, from, to );
		};
	}

	public abstract RoutableObjectKind GetKind();

	public abstract bool IsRoutable();

	// Unique ID
	[Configurable("uniqueId")]
	public int UniqueId;

	internal bool IsMarked = false;

	// NextUniqueID
	[Configurable("nextUniqueID")]
	public int NextUniqueId = 1;

	// The routes
	[Configurable("routes", IsRequired = true)]
	private ObservableList2<Connection> m_routesList = new ObservableList2<Connection>();

	// Name
	[Configurable("name")]
	private string m_name;

	[Configurable("displayExpanded")]
	private bool m_displayExpanded = true;

	[Configurable("slotColor")]
	private BasicColor m_color;

	// View model
	private Action m_whenChanged;
	private Action m_whenInvalidated;
	private Action m_whenRenamed;
	private Action m_whenHostDetached;
	private Action m_whenUpdated;

	/// <summary>
	/// Re-entry guard for IsReachableFrom; it is set while this object's sources are being walked.
	/// </summary>
	private bool m_bContainsInputInProgress;
	private RackBase m_host;
	private bool m_enabled;
	private bool m_refreshing;
	private bool m_locked;
	private ActionKind m_group;

	// Fires when object changed (used by UI to update)
	public void AddContentChanged(Action action)
	{
		// Lock-free add: read the current delegate, combine, and store only if the field has not
		// changed meanwhile; otherwise retry, so concurrent adds and removes are not lost. The
		// other Add/Remove pairs work the same way.
		System.Action oldValue;
		System.Action newValue;
		do
		{
			oldValue = m_whenChanged;
			newValue = (System.Action)System.Delegate.Combine(oldValue, action);
		}
		while (System.Threading.Interlocked.CompareExchange<System.Action>(ref m_whenChanged, newValue, oldValue) != oldValue);
	}

	public void RemoveContentChanged(Action action)
	{
		System.Action oldValue;
		System.Action newValue;
		do
		{
			oldValue = m_whenChanged;
			// Removing a handler that is not present leaves the list unchanged; removing the last
			// one leaves null.
			newValue = (System.Action)System.Delegate.Remove(oldValue, action);
		}
		while (System.Threading.Interlocked.CompareExchange<System.Action>(ref m_whenChanged, newValue, oldValue) != oldValue);
	}

	public void AddInvalidated(Action action)
	{
		System.Action oldValue;
		System.Action newValue;
		do
		{
			oldValue = m_whenInvalidated;
			newValue = (System.Action)System.Delegate.Combine(oldValue, action);
		}
		while (System.Threading.Interlocked.CompareExchange<System.Action>(ref m_whenInvalidated, newValue, oldValue) != oldValue);
	}

	public void RemoveInvalidated(Action action)
	{
		System.Action oldValue;
		System.Action newValue;
		do
		{
			oldValue = m_whenInvalidated;
			newValue = (System.Action)System.Delegate.Remove(oldValue, action);
		}
		while (System.Threading.Interlocked.CompareExchange<System.Action>(ref m_whenInvalidated, newValue, oldValue) != oldValue);
	}

	public virtual void OnInitialized()
	{
	}

	public virtual void OnPrepared()
	{
	}

	public virtual void OnCleared()
	{
	}

	// Report object changed to view model
	public virtual void OnChanged()
	{
		// With no subscribers the field is null and nothing is raised.
		if (m_whenChanged != null)
			m_whenChanged();
	}

	public virtual void OnModified(bool modified, ModifySource source)
	{
		// With no host the modified state goes nowhere.
		if (GetHost() != null)
			GetHost().MarkModified(modified, source);
	}

	public void OnInvalidated()
	{
		if (m_whenInvalidated != null)
			m_whenInvalidated();
	}

	/// <summary>
	/// Walks upstream: this object is reachable from r if it is r or if the source of any route
	/// other than ignoreRoute is reachable from r. An object already on the current walk answers
	/// true, so a loop among sources counts as reachable instead of recursing forever; for example,
	/// with A fed by B and B fed by A, asking A about C reaches A again through B and returns true.
	/// </summary>
	public bool IsReachableFrom(RoutableObject r, Connection ignoreRoute)
	{
		// Recursive locked?
		if (m_bContainsInputInProgress)
			return true;

		m_bContainsInputInProgress = true;
		try
		{
			if (this == r)
				return true;

			// Check everything feeding into it
			if (GetHost() == null)
				return false;

			foreach (var a in m_routesList)
			{
				if (a == ignoreRoute)
					continue;

				// A route whose source the host cannot find is skipped.
				var source = GetHost().FindObject(a.GetSourceKind(), a.GetSourceName());
				if (source != null && source.IsReachableFrom(r, ignoreRoute))
					return true;
			}

			// No
			return false;
		}
		finally
		{
			// The guard is cleared in finally, so later queries can visit this object again even
			// after an exception.
			m_bContainsInputInProgress = false;
		}
	}

	// The label of an object
	public virtual string GetLabel()
	{
		return ReadName();
	}

	// The routes collection
	public ObservableList2<Connection> GetRoutes()
	{
		return m_routesList;
	}

	// The objects name
	public string ReadName()
	{
		return m_name;
	}

	// Set the name
	public void SetName(string newName)
	{
		// Without a host the name is stored as given, with no uniqueness check and no early return
		// for an unchanged name.
		if (GetHost() == null)
		{
			m_name = newName;
		}
		else
		{
			// Same?
			if (m_name == newName)
				return;

			// Uniqueness is checked before the field changes, so if EnsureUniqueKey throws, the
			// old name stays.
			GetHost().EnsureUniqueKey(GetKind(), newName);

			// Change in rack
			string oldName = m_name;
			m_name = newName;
			// The host gets the old name after the field is updated, so it can re-key the object.
			GetHost().OnObjectRenamed(this, oldName);
		}

		// Both branches raise the change and rename notifications, after the name is stored.
		OnChanged();
		OnRenamed();
	}

	public virtual bool GetEditable()
	{
		return false;
	}

	public virtual bool GetCustomEditable()
	{
		return false;
	}

	public string GetName2()
	{
		return ReadName();
	}

	public void AddRenamed(Action action)
	{
		System.Action oldValue;
		System.Action newValue;
		do
		{
			oldValue = m_whenRenamed;
			newValue = (System.Action)System.Delegate.Combine(oldValue, action);
		}
		while (System.Threading.Interlocked.CompareExchange<System.Action>(ref m_whenRenamed, newValue, oldValue) != oldValue);
	}

	public void RemoveRenamed(Action action)
	{
		System.Action oldValue;
		System.Action newValue;
		do
		{
			oldValue = m_whenRenamed;
			newValue = (System.Action)System.Delegate.Remove(oldValue, action);
		}
		while (System.Threading.Interlocked.CompareExchange<System.Action>(ref m_whenRenamed, newValue, oldValue) != oldValue);
	}

	protected virtual void OnRenamed()
	{
		if (m_whenRenamed != null)
			m_whenRenamed();
	}

	public RackBase GetHost()
	{
		return m_host;
	}

	public void SetHost(RackBase host)
	{
		// The detach hook fires only when an existing host is replaced by null, while m_host still
		// refers to the old host; replacing one host with another fires no detach.
		if (host == null && m_host != null)
			OnHostDetaching();

		m_host = host;

		if (host != null)
			OnHostAttached();
	}

	protected virtual void OnHostAttached()
	{
	}

	protected virtual void OnHostDetaching()
	{
		if (m_whenHostDetached != null)
			m_whenHostDetached();
	}

	public void AddHostDetached(Action action)
	{
		System.Action oldValue;
		System.Action newValue;
		do
		{
			oldValue = m_whenHostDetached;
			newValue = (System.Action)System.Delegate.Combine(oldValue, action);
		}
		while (System.Threading.Interlocked.CompareExchange<System.Action>(ref m_whenHostDetached, newValue, oldValue) != oldValue);
	}

	public void RemoveHostDetached(Action action)
	{
		System.Action oldValue;
		System.Action newValue;
		do
		{
			oldValue = m_whenHostDetached;
			newValue = (System.Action)System.Delegate.Remove(oldValue, action);
		}
		while (System.Threading.Interlocked.CompareExchange<System.Action>(ref m_whenHostDetached, newValue, oldValue) != oldValue);
	}

	public string Describe()
	{
		// Kind and name are joined with no separator, e.g. Plugin and "Synth" give "PluginSynth",
		// whereas ToString gives "Plugin: Synth".
		return string.Format("{0}{1}", GetKind().ToString(), ReadName());
	}

	public bool IsEnabled()
	{
		return m_enabled;
	}

	public bool CanRefresh()
	{
		// This is false while Refresh is between its two notifications.
		return IsRoutable() && !m_refreshing;
	}

	// Update the display
	public void Refresh()
	{
		// A disabled object ignores Refresh; an enabled one must have a host, because the host is
		// used without a null check.
		if (!m_enabled)
			return;

		GetHost().RecordChange("goto-set");
		// The first notification runs with the refreshing flag set, so CanRefresh is false inside
		// it; the second runs after the flag is cleared.
		m_refreshing = true;
		GetHost().NotifyContentChanged();
		GetHost().RecordChange("goto-restore");
		m_refreshing = false;
		GetHost().NotifyContentChanged();
	}

	public MetronomeSettings GetHostInfo()
	{
		// Returns null when there is no host.
		if (GetHost() != null)
			return GetHost().GetActivationContext();
		else
			return null;
	}

	public void AddUpdated(Action action)
	{
		System.Action oldValue;
		System.Action newValue;
		do
		{
			oldValue = m_whenUpdated;
			newValue = (System.Action)System.Delegate.Combine(oldValue, action);
		}
		while (System.Threading.Interlocked.CompareExchange<System.Action>(ref m_whenUpdated, newValue, oldValue) != oldValue);
	}

	public void RemoveUpdated(Action action)
	{
		System.Action oldValue;
		System.Action newValue;
		do
		{
			oldValue = m_whenUpdated;
			newValue = (System.Action)System.Delegate.Remove(oldValue, action);
		}
		while (System.Threading.Interlocked.CompareExchange<System.Action>(ref m_whenUpdated, newValue, oldValue) != oldValue);
	}

	public virtual void OnEnabling()
	{
	}

	// Start of an engine batch (before Enable/OnUpdated), and after its connections are rewired (before commit)
	public virtual void OnChanging()
	{
	}

	public virtual void OnConnectionsChanged()
	{
	}

	// Whether the object has MIDI / audio ports of its own for routing
	public virtual bool HasMidiPorts => false;

	public virtual bool HasAudioPorts => false;

	public virtual void Enable()
	{
		m_enabled = true;
	}

	public virtual void OnUpdated()
	{
		if (m_whenUpdated != null)
			m_whenUpdated();
	}

	public virtual void OnStarting()
	{
	}

	public virtual void OnStarted()
	{
	}

	public virtual void OnPrepare()
	{
	}

	public virtual void OnUnprepare()
	{
	}

	public virtual void OnReset()
	{
	}

	public virtual void Disable()
	{
		m_enabled = false;
	}

	public virtual void OnSaving()
	{
	}

	public virtual void OnRecording()
	{
	}

	public virtual void OnConfigured()
	{
	}

	public virtual void OnBeforeSave()
	{
	}

	public virtual void OnAfterLoad()
	{
	}

	public virtual void OnFileOpened(string path)
	{
	}

	public virtual void OnFileClosed(string path)
	{
	}

	public virtual bool IsNameAllowed(string name)
	{
		return true;
	}

	public virtual IEnumerable<string> GetPrimaryPorts(bool includeInactive)
	{
		return Enumerable.Empty<string>();
	}

	public virtual IEnumerable<string> GetSecondaryPorts(bool includeInactive)
	{
		return Enumerable.Empty<string>();
	}

	public virtual IEnumerable<string> GetBackupPorts(bool includeInactive)
	{
		return Enumerable.Empty<string>();
	}

	public virtual IEnumerable<string> GetAuxiliaryPorts(bool includeInactive)
	{
		return Enumerable.Empty<string>();
	}

	public virtual ConnectionNode FindChild(string name)
	{
		return null;
	}

	public virtual ChildCollectionHost FindInput(string name)
	{
		return null;
	}

	public virtual ChildCollectionHost FindOutput(string name)
	{
		return null;
	}

	public virtual NativeHookHost FindHook(string name)
	{
		return null;
	}

	public virtual AudioNode FindAudioNode(string name)
	{
		return null;
	}

	public virtual MixerChannelGroup FindDevice(string name)
	{
		return null;
	}

	public virtual string GetInputLabel(string name)
	{
		return null;
	}

	public virtual string GetOutputLabel(string name)
	{
		return null;
	}

	public virtual string GetPortLabel(string name)
	{
		return null;
	}

	public virtual string GetAuxiliaryLabel(string name)
	{
		return null;
	}

	public virtual string FormatInputTitle(string name)
	{
		// The object name and the port name are joined with a dot, e.g. "Synth" and "Left" give
		// "Synth.Left"; the other Format methods do the same.
		return string.Format("{0}.{1}", ReadName(), name);
	}

	public virtual string FormatOutputTitle(string name)
	{
		return string.Format("{0}.{1}", ReadName(), name);
	}

	public virtual string FormatPortTitle(string name)
	{
		return string.Format("{0}.{1}", ReadName(), name);
	}

	public virtual string FormatLinkTitle(string name)
	{
		return string.Format("{0}.{1}", ReadName(), name);
	}

	public bool IsExpanded()
	{
		return m_displayExpanded;
	}

	public void SetExpanded(bool expanded)
	{
		// The expanded state always raises a change notification, even if it is unchanged.
		m_displayExpanded = expanded;
		OnChanged();
	}

	#region Color

	public BasicColor Color
	{
		get
		{
			return m_color;
		}
		set
		{
			// The new color raises the change notification and then the color hook. After that the
			// host is marked dirty, so a host must be a RackDocument here.
			m_color = value;
			OnChanged();
			OnColorChanged();

			if (GetHost() != null)
				((RackDocument)GetHost()).MarkDirty();
		}
	}

	protected virtual void OnColorChanged()
	{
	}

	#endregion

	public override string ToString()
	{
		return string.Format("{0}: {1}", GetKind().ToString(), ReadName());
	}

	public bool IsLocked()
	{
		return m_locked;
	}

	public void SetLocked(bool locked)
	{
		m_locked = locked;
	}

	void IJsonWriting.OnJsonWriting(IJsonWriter writer)
	{
		// Writes the kind's enum name, which the reader registered below uses to pick the type.
		writer.WriteKey("kind");
		writer.WriteStringLiteral(GetKind().ToString());
	}

	internal static void RegisterJsonTypes()
	{
		// Setup serialization of routable objects
		Serializer.Register(typeof(RoutableObject), (reader, key) =>
		{
			// Keys other than "kind" return null from this handler.
			if (key != "kind")
				return null;

			return reader.ReadLiteral(literal =>
			{
				RoutableObjectKind kind;
				// Enum.TryParse is case-sensitive by default, so the literal must match an enum
				// name exactly; anything else raises InvalidDataException.
				if (!Enum.TryParse<RoutableObjectKind>((string)literal, out kind))
				{
					throw new System.IO.InvalidDataException("Invalid routable object kind: " + literal);
				}

				// Creates the mapped type through its parameterless constructor.
				return Activator.CreateInstance(GetObjectType(kind));
			});
		});
	}

	public static Type GetObjectType(RoutableObjectKind kind)
	{
		switch (kind)
		{
			case RoutableObjectKind.InputPortProvider: return typeof(InputPorts);
			case RoutableObjectKind.OutputPortProvider: return typeof(OutputPortsBlock);
			case RoutableObjectKind.Plugin: return typeof(PluginHost);
			case RoutableObjectKind.MediaPlayer: return typeof(MediaPlayerRack);
			case RoutableObjectKind.RackHost: return typeof(RackHost2);
		}
		// Any kind outside the five mapped ones throws, and the exception propagates out of the
		// JSON reader too.
		throw new ArgumentOutOfRangeException(nameof(kind));
	}

	/// <summary>
	/// By default every primary port is a valid input and no secondary port is a valid output.
	/// </summary>
	protected virtual bool IsInputNameValid(string name)
	{
		return true;
	}

	protected virtual bool IsOutputNameValid(string name)
	{
		return false;
	}

	/// <summary>
	/// This is a lazy iterator, so GetSecondaryPorts is called twice per full pass. Primary ports
	/// that pass IsInputNameValid become input ParameterSources. Every secondary port becomes a
	/// NamedSourceReference, and those that pass IsOutputNameValid also become output
	/// ParameterSources. With the base port methods returning nothing, the base yields nothing.
	/// </summary>
	public virtual IEnumerable<IBindingSource> GetRoutedItems(bool includeInactive)
	{
		foreach (var name in GetPrimaryPorts(includeInactive).Where(n => IsInputNameValid(n)))
			yield return new ParameterSource(this, name, true);

		foreach (var name in GetSecondaryPorts(includeInactive))
			yield return new NamedSourceReference(this, name);

		foreach (var name in GetSecondaryPorts(includeInactive).Where(n => IsOutputNameValid(n)))
			yield return new ParameterSource(this, name, false);
	}

	public ActionKind GetGroup()
	{
		return m_group;
	}

	public void SetGroup(ActionKind group)
	{
		// An unchanged group raises no notification.
		if (m_group == group)
			return;

		m_group = group;
		OnChanged();
	}

	public virtual bool CanMerge()
	{
		return false;
	}

	// The rack's fixed input/output port objects (rows 0 and 1) keep their place and name
	public bool CanBeMoved()
	{
		return GetKind() != RoutableObjectKind.InputPortProvider && GetKind() != RoutableObjectKind.OutputPortProvider;
	}

	public bool CanBeRenamed()
	{
		// Renaming follows the same rule as moving.
		return CanBeMoved();
	}

	// Overridden by objects that always persist / take part in routing
	public virtual bool NeedsToBeSaved => false;

	public virtual bool RoutingEnabled => false;
}
