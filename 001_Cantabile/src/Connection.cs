using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile.Racks;
using PetaJson;

/// <summary>
/// Base of a route (MidiRoute, AudioRouteObject). A route belongs to its source object (the
/// object whose route list holds it) and carries audio or MIDI from one of its ports to a port
/// of a target named by kind and name. RackBase resolves the target (Flags, ResolvedTarget);
/// the ReactiveScheduler moves Target/Pin/channel into the Previous* values at the start of a
/// batch and calls OnConnected/OnDisconnecting/OnDisconnected for the routes that changed.
/// A route with a label is a binding source and target named by that label.
/// </summary>
public abstract class Connection : IJsonWriting, IBindingSource, BindingSource, IBindingTarget
{
    [Configurable("uniqueId")]
    public int UniqueId;

    [Configurable("label")]
    string _label;

    [Configurable("enabled")]
    bool _enabled = true;

    [Configurable("userNotes")]
    string _userNotes;

    [Configurable("sourcePort")]
    protected string sourcePort;

    [Configurable("targetKind")]
    protected RoutableObjectKind targetKind;

    [Configurable("targetName")]
    protected string targetName;

    [Configurable("targetPort")]
    protected string targetPort;

    RoutableObject _owner;
    string _channel;
    Action _statusChanged;
    Action _deviceNameChanged;
    Action _nameChanged;
    Action _closed;

    // Resolution (RackBase) and connection state (ReactiveScheduler)
    public NodeFlags Flags;
    public NodeFlags PreviousFlags;
    public RoutableObject ResolvedTarget;
    public string ResolvedTargetPort;
    public RoutableObject Target;
    public string Pin;
    public RoutableObject PreviousTarget;
    public string PreviousPin;
    public string PreviousChannel;

    // The target this route is connected to now (set while connected)
    public RoutableObjectKind ConnectedTargetKind { get; private set; }
    public string ConnectedTargetName { get; private set; }
    public string ConnectedTargetPort { get; private set; }

    /// <summary>
    /// Raises the change of one binding point value to whoever watches this route's points.
    /// </summary>
    public sealed class PointNotifier
    {
        public event Action<int> Changed;

        public void NotifyChanged(int id)
        {
            Changed?.Invoke(id);
        }
    }

    public PointNotifier Parameters { get; } = new PointNotifier();

    public PointNotifier Bindings => Parameters;

    #region Owner

    internal void AttachTo(RoutableObject owner)
    {
        if (_owner == owner)
            return;

        if (_owner != null)
        {
            _owner = null;
            OnDispose();
            _closed?.Invoke();
        }

        _owner = owner;
        if (_owner != null)
            OnInitialize();
    }

    public RoutableObject GetSource() => _owner;
    public RoutableObject GetSourceObject() => _owner;
    public RoutableObject GetParent() => _owner;
    public RoutableObject GetOwner() => _owner;

    public RoutableObjectKind GetSourceKind() => _owner == null ? RoutableObjectKind.None : _owner.GetKind();

    /// <summary>
    /// The source is named by its port, the owner being the source object itself.
    /// </summary>
    public string GetSourceName() => sourcePort;

    // The owner was renamed: titles that include its name change.
    public void RenameSource(string newName) => RaiseNameChanged();
    public void SetOwnerName(string newName) => RaiseNameChanged();

    #endregion

    #region Ports and target

    public string GetSourcePort() => sourcePort;
    public void SetSourcePort(string value) => ChangeRouting(() => sourcePort = value);
    public void SetSource(string port) => SetSourcePort(port);
    public void SetPortName(string port) => SetSourcePort(port);
    public void SetFile(string port) => SetSourcePort(port);

    public RoutableObjectKind GetTargetKind() => targetKind;
    public void SetTargetKind(RoutableObjectKind value) => ChangeRouting(() => targetKind = value);

    public string GetTargetName() => targetName;
    public string GetTargetObjectName() => targetName;
    public void SetTargetName(string value) => ChangeRouting(() => targetName = value);

    public string GetTargetPort() => targetPort;
    public string GetTargetPortName() => targetPort;
    public void SetTargetPort(string value) => ChangeRouting(() => targetPort = value);
    public void SetPluginName(string port) => SetTargetPort(port);

    /// <summary>
    /// Sets the whole target at once; kind None with null name and port clears it.
    /// </summary>
    public void SetAction(RoutableObjectKind kind, string name, string port)
    {
        ChangeRouting(() =>
        {
            targetKind = kind;
            targetName = name;
            targetPort = port;
        });
    }

    // Port names picked up after the ports were renamed; no rebuild (see OnPortsRenamed)
    public string SourcePortName
    {
        get { return sourcePort; }
        set { sourcePort = value; }
    }

    public string TargetPortName
    {
        get { return targetPort; }
        set { targetPort = value; }
    }

    internal void OnPortsRenamed()
    {
        NotifyModified();
        _deviceNameChanged?.Invoke();
    }

    public RoutableObject GetTarget()
    {
        if (_owner == null || _owner.GetHost() == null)
            return null;
        return _owner.GetHost().FindObject(targetKind, targetName);
    }

    public bool TargetsAny(IEnumerable<RoutableObject> items)
    {
        return items.Any(x => x != null && x.GetKind() == targetKind && x.ReadName() == targetName);
    }

    /// <summary>
    /// True when the route leads back into its own source object.
    /// </summary>
    public bool IsSelfRoutedPanel()
    {
        return _owner != null && _owner.GetKind() == targetKind && _owner.ReadName() == targetName;
    }

    /// <summary>
    /// "object.port" of the target as the route pickers show it.
    /// </summary>
    public string GetTargetDescription()
    {
        var target = GetTarget();
        if (target == null)
            return targetName;
        return this is AudioRouteObject ? target.FormatLinkTitle(targetPort) : target.FormatOutputTitle(targetPort);
    }


    public bool RenameEndpoint(RoutableObjectKind kind, string oldName, string newName) => RenameTarget(kind, oldName, newName);

    public virtual bool RenameTarget(RoutableObjectKind kind, string oldName, string newName) => OnTargetRenamed(kind, oldName, newName);

    /// <summary>
    /// Follows a rename of the target object; true if this route named it.
    /// </summary>
    public virtual bool OnTargetRenamed(RoutableObjectKind kind, string oldName, string newName)
    {
        if (targetKind != kind || targetName != oldName)
            return false;

        targetName = newName;
        NotifyModified();
        _deviceNameChanged?.Invoke();
        return true;
    }

    #endregion

    #region Name, notes, enabled

    public string GetLabel() => _label;
    public string GetName() => _label;

    public void SetName(string label)
    {
        if (_label == label)
            return;
        _label = label;
        NotifyModified();
        RaiseNameChanged();
    }


    /// <summary>
    /// The label when one is set, otherwise "source.port".
    /// </summary>
    public string GetTitle()
    {
        if (!string.IsNullOrEmpty(_label))
            return _label;
        return _owner == null ? sourcePort : _owner.FormatPortTitle(sourcePort);
    }

    public string GetName2() => GetTitle();
    public string Name => GetTitle();

    public string UserNotes
    {
        get { return _userNotes; }
        set
        {
            if (_userNotes == value)
                return;
            _userNotes = value;
            NotifyPropertyChanged();
        }
    }

    public bool Enabled
    {
        get { return _enabled; }
        set
        {
            if (_enabled == value)
                return;
            ChangeRouting(() => _enabled = value);
            if (value)
                OnEnabled();
            else
                OnDisabled();
        }
    }

    protected virtual void OnEnabled()
    {
    }

    protected virtual void OnDisabled()
    {
    }

    #endregion

    #region Status

    public NodeFlags GetFlags() => Flags;

    public string GetChannel() => _channel;

    public RouteStatus GetStatus()
    {
        if ((Flags & (NodeFlags.Cyclic | NodeFlags.SourcePortMissing | NodeFlags.TargetMissing | NodeFlags.TargetPortMissing)) != 0)
            return RouteStatus.Error;
        if ((Flags & (NodeFlags.SourceUnavailable | NodeFlags.TargetUnavailable | NodeFlags.Feedback)) != 0)
            return RouteStatus.Warning;
        return _enabled && Target != null ? RouteStatus.Active : RouteStatus.Idle;
    }

    /// <summary>
    /// Takes the resolved target as the one to connect (RackBase.RebuildRoutes).
    /// </summary>
    internal void UpdateState()
    {
        Target = ResolvedTarget;
        Pin = Target == null ? null : ResolvedTargetPort;
        _channel = Target == null ? null : sourcePort;
        _statusChanged?.Invoke();
    }

    public virtual bool NeedsRouteRefresh() => false;

    /// <summary>
    /// True when a saved state names another target than the connected one.
    /// </summary>
    public virtual bool HasStateConflicts => NeedsRouteRefresh();

    #endregion

    #region Connecting (ReactiveScheduler)

    internal void OnConnected(string channel, RoutableObject target, string pin)
    {
        ConnectedTargetKind = target.GetKind();
        ConnectedTargetName = target.ReadName();
        ConnectedTargetPort = pin;
        Connect(channel, target, pin);
        _statusChanged?.Invoke();
    }

    internal void OnDisconnecting(string channel, RoutableObject target, string pin)
    {
        BeginDisconnect(channel, target, pin);
    }

    internal void OnDisconnected(string channel, RoutableObject target, string pin)
    {
        Disconnect(channel, target, pin);
        if (Target == null)
        {
            ConnectedTargetKind = RoutableObjectKind.None;
            ConnectedTargetName = null;
            ConnectedTargetPort = null;
        }
        _statusChanged?.Invoke();
    }

    public virtual void Connect(string sourcePort, RoutableObject target, string targetPort)
    {
        OnRouteAdded(sourcePort, target, targetPort);
    }

    // Called before Disconnect so the route can fade out
    public virtual void BeginDisconnect(string sourcePort, RoutableObject target, string targetPort)
    {
    }

    public virtual void Disconnect(string sourcePort, RoutableObject target, string targetPort)
    {
        OnRouteRemoved(sourcePort, target, targetPort);
    }

    public virtual void OnRouteAdded(string sourcePort, RoutableObject target, string targetPort)
    {
    }

    public virtual void OnRouteRemoved(string sourcePort, RoutableObject target, string targetPort)
    {
    }

    public virtual void OnRouteChanged(string sourcePort, RoutableObject target, string targetPort)
    {
    }

    // Refresh after the rack was reset (RackDocument.ResetAll)
    public virtual void OnUpdate()
    {
    }

    protected virtual void OnInitialize()
    {
    }

    protected virtual void OnDispose()
    {
    }

    #endregion

    #region Binding points

    public virtual IEnumerable<BindingPoint> GetBindingPoints(bool includeInputs, bool includeOutputs)
    {
        return Enumerable.Empty<BindingPoint>();
    }

    public virtual void ExecuteCommand(int id, float value, uint transactionOwner, int channel)
    {
        SetParameter(id, value, transactionOwner, channel);
    }

    public virtual void SetParameter(int id, float value, uint transactionOwner, int parameterIndex)
    {
    }

    public virtual float GetParameterValue(int id) => GetParameter(id);

    public virtual float GetParameter(int id) => 0f;

    public virtual FloatRange GetParameterRange(int id) => FloatRange.Zero;

    string IBindingSource.GetStoredName() => _label;
    string IBindingSource.GetBindingDisplayName() => _label;
    IEnumerable<string> IBindingSource.GetBindingAliases() => Enumerable.Empty<string>();
    bool IBindingSource.__n7b1c92a38126d36a3ff79155() => AppInfo.HasEdition(FeatureFlag.RoutingBindings);
    bool IBindingSource.CanBindAsTarget() => !string.IsNullOrEmpty(_label);
    int IBindingSource.GetIndexLevelCount() => 0;
    BindingSource IBindingSource.ResolveBindingPoints(int[] indices) => this;

    IBindingSource BindingSource.GetResolvedFrom() => this;
    string BindingSource.GetBindingDisplayName() => _label;
    string BindingSource.GetPickerDescription(bool target) => GetTitle();
    IEnumerable<BindingPoint> BindingSource.ListBindingPoints(bool sources, bool targets) => GetBindingPoints(sources, targets);

    void IBindingTarget.SetBindingValue(int id, float value, uint time, int index) => ExecuteCommand(id, value, time, index);
    float IBindingTarget.GetBindingValue(int id) => GetParameterValue(id);
    FloatRange IBindingTarget.GetBindingRange(int id) => GetParameterRange(id);

    #endregion

    #region Notifications

    public void OnStatusChanged(Action handler) => _statusChanged += handler;
    public void OffStatusChanged(Action handler) => _statusChanged -= handler;
    public void OnDeviceNameChanged(Action handler) => _deviceNameChanged += handler;
    public void OffDeviceNameChanged(Action handler) => _deviceNameChanged -= handler;

    public void AddNameChangedHandler(Action handler) => _nameChanged += handler;
    public void RemoveNameChangedHandler(Action handler) => _nameChanged -= handler;

    // Raised when the route leaves its owner
    public void AddClosedHandler(Action handler) => _closed += handler;
    public void RemoveClosedHandler(Action handler) => _closed -= handler;

    void RaiseNameChanged()
    {
        _nameChanged?.Invoke();
        _deviceNameChanged?.Invoke();
    }

    protected void NotifyModified()
    {
        var host = _owner == null ? null : _owner.GetHost();
        if (host != null)
            host.MarkModified(true, ModifySource.Route);
    }

    protected void NotifyPropertyChanged()
    {
        NotifyModified();
        _statusChanged?.Invoke();
    }

    protected void OnSettingsChanged() => NotifyPropertyChanged();

    // The native connections changed (meters, activity)
    protected void OnRoutingChanged() => _statusChanged?.Invoke();

    /// <summary>
    /// Applies a change of source, target or enabled state as one change of the owner's rack, so
    /// the routes are resolved and reconnected. Without an owner only the value changes.
    /// </summary>
    void ChangeRouting(Action change)
    {
        var host = _owner == null ? null : _owner.GetHost();
        if (host == null)
        {
            change();
            return;
        }

        host.RecordChange("route");
        change();
        host.NotifyContentChanged();
        host.MarkModified(true, ModifySource.Route);
        _deviceNameChanged?.Invoke();
        _statusChanged?.Invoke();
    }

    #endregion

    #region Serialization

    void IJsonWriting.OnJsonWriting(IJsonWriter w)
    {
        w.WriteKey("kind");
        w.WriteStringLiteral(this is AudioRouteObject ? "audio" : "midi");
    }

    internal static void RegisterJsonTypes()
    {
        // The "kind" key written above picks the route class on load.
        Serializer.Register(typeof(Connection), (reader, key) =>
        {
            if (key != "kind")
                return null;

            return reader.ReadLiteral(literal => (string)literal == "audio" ? (object)new AudioRouteObject() : new MidiRoute());
        });
    }

    #endregion
}
