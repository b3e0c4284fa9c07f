using System.Collections.Generic;
using System.Linq;
using Cantabile;
using Cantabile.Racks;

/// <summary>
/// Base of the fixed objects of a rack that connect it to the engine's ports: InputPorts (MIDI and
/// audio sources) and OutputPortsBlock (MIDI and audio targets). Each keeps a fixed name, builds
/// its bindings when the routing is enabled and drops them when it is disabled or unloaded. The
/// RoutableObject port queries are answered by the virtuals the two subclasses override.
/// </summary>
public abstract class RackObjectBase : RoutableObject
{
    bool _active;

    [Configurable("userNotes")]
    string _userNotes;

    protected RackObjectBase(string name)
    {
        SetName(name);
    }

    public abstract RoutableObjectKind GetRoutableKind();

    public sealed override RoutableObjectKind GetKind() => GetRoutableKind();
    public override bool IsRoutable() => true;
    public virtual string GetCategoryName() => GetLabel();

    #region Host rack and engine

    public RackBase GetContainer() => GetHost();

    // The engine of the active rack (null while the rack is not active)
    public MetronomeSettings GetPortNamesRack() => GetHostInfo();

    // Text shown as the object's state title
    protected string StateSummary => ReadName();

    // The engine port of that name, or null
    public static MonitorItemBase FindByName(IEnumerable<MonitorItemBase> items, string name)
    {
        return items?.FirstOrDefault(x => x.Name == name);
    }

    #endregion

    #region Notes and change notification

    public string GetUserNotes() => _userNotes;

    public void SetUserNotes(string value)
    {
        _userNotes = value;
        OnChanged();
    }


    // Tell the views the object changed
    protected void OnModified() => OnChanged();

    // Mark the rack modified by a change of a setting
    protected void ModifyObject(bool modified, ModifySource source) => OnModified(modified, source);

    protected sealed override void OnColorChanged() => OnSlotColorChanged();
    protected virtual void OnSlotColorChanged() => OnConstruct();
    protected virtual void OnConstruct()
    {
    }

    #endregion

    #region Bindings

    public bool IsActive() => _active;

    public override void Enable()
    {
        base.Enable();
        RebuildBindings();
    }

    public override void Disable()
    {
        ReleaseBindings();
        base.Disable();
    }

    // The scheduler's unwire step after Disable, on every deactivation: the next Enable builds afresh
    public override void OnSaving()
    {
        ClearBindings();
        base.OnSaving();
    }

    // Build the bindings to the engine ports (subclasses build theirs, then call the base)
    public virtual void RebuildBindings() => OnActivated();
    public virtual void OnActivated() => _active = true;

    // Detach the bindings (subclasses call the base first); they are kept until cleared
    public virtual void ReleaseBindings() => OnDeactivated();
    public virtual void OnDeactivated() => _active = false;

    // Release the detached bindings
    public virtual void ClearBindings() => OnReleased();
    public virtual void OnReleased()
    {
    }

    public virtual bool HasActiveStream() => false;

    #endregion

    #region Ports (InputPorts: sources; OutputPortsBlock: targets)

    public override IEnumerable<string> GetPrimaryPorts(bool includeInactive) => GetInputNames(includeInactive);
    public override IEnumerable<string> GetSecondaryPorts(bool includeInactive) => GetAvailableOutputNames(includeInactive);
    public override IEnumerable<string> GetBackupPorts(bool includeInactive) => GetOutputNames(includeInactive);
    public override IEnumerable<string> GetAuxiliaryPorts(bool includeInactive) => GetAvailableBusNames(includeInactive);
    public override ChildCollectionHost FindInput(string name) => GetMidiSource(name) ?? GetPortSource(name);
    public override ConnectionNode FindChild(string name) => GetInputDisplay(name);
    public override NativeHookHost FindHook(string name) => GetPortTarget(name);
    public override AudioNode FindAudioNode(string name) => GetAudioSource(name);
    public override MixerChannelGroup FindDevice(string name) => GetBusSource(name);
    public override string GetInputLabel(string name) => GetChannelName(name);
    public override string GetOutputLabel(string name) => ResolvePortName(name);
    public override string GetPortLabel(string name) => GetOutputName(name);
    public override string GetAuxiliaryLabel(string name) => ResolveBusName(name);
    public override string FormatInputTitle(string name) => FormatLabel(name);
    public override string FormatOutputTitle(string name) => FormatPortDisplayName(name);
    public override string FormatPortTitle(string name) => FormatPortCaption(name);

    // MIDI and audio sources
    public virtual IEnumerable<string> GetInputNames(bool excludeLockedTargets) => Enumerable.Empty<string>();
    public virtual IEnumerable<string> GetOutputNames(bool excludeLockedTargets) => Enumerable.Empty<string>();
    public virtual ChildCollectionHost GetMidiSource(string name) => null;
    public virtual ConnectionNode GetInputDisplay(string name) => null;
    public virtual AudioNode GetAudioSource(string name) => null;
    public virtual string GetChannelName(string name) => null;
    public virtual string GetOutputName(string name) => null;
    public virtual string FormatLabel(string name) => name;
    public virtual bool HasChannel(string name) => true;

    // MIDI and audio targets
    public virtual IEnumerable<string> GetAvailableOutputNames(bool includeSubPatch) => Enumerable.Empty<string>();
    public virtual IEnumerable<string> GetAvailableBusNames(bool includeSubPatch) => Enumerable.Empty<string>();
    public virtual ChildCollectionHost GetPortSource(string portName) => null;
    public virtual NativeHookHost GetPortTarget(string portName) => null;
    public virtual MixerChannelGroup GetBusSource(string portName) => null;
    public virtual string ResolvePortName(string portName) => null;
    public virtual string ResolveBusName(string portName) => null;
    public virtual string FormatPortDisplayName(string portName) => portName;
    public virtual string FormatPortCaption(string portName) => portName;

    #endregion
}
