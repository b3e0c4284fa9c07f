using Cantabile;
using Cantabile.Racks;

public sealed class Scene
{
    RackDocument _ownerRack;

    [Configurable("id")]
    long _id;

    [Configurable("name")]
    string _name;

    [Configurable("locked")]
    bool _locked;

    [Configurable("resetOnLoad")]
    bool _resetOnLoad;

    [Configurable("bankedProgramNumber")]
    int _bankedProgramNumber;

    [Configurable("color")]
    BasicColor _color;

    public Scene()
    {
    }

    public Scene(long id, string name, int bankedProgramNumber)
    {
        _id = id;
        _name = name;
        _bankedProgramNumber = bankedProgramNumber;
    }

    /// <summary>
    /// Gets the rack that owns this state
    /// </summary>
    public RackDocument GetOwner()
    {
        return _ownerRack;
    }

    internal void SetOwner(RackDocument value)
    {
        _ownerRack = value;
    }

    void MakeDirty()
    {
        if (GetOwner() != null)
            GetOwner().NotifyStateChanged(this);
    }


    /// <summary>
    /// Gets the unique ID for this instance
    /// </summary>
    public long GetId()
    {
        return _id;
    }

    internal void SetId(long id)
    {
        _id = id;
    }

    /// <summary>
    /// Gets the name of this state
    /// </summary>
    public string GetName()
    {
        return _name;
    }

    internal void SetName(string value)
    {
        _name = value;
    }

    /// <summary>
    /// Gets whether this state is locked or not
    /// </summary>
    public bool IsLocked()
    {
        return _locked;
    }

    internal void SetLocked(bool value)
    {
        _locked = value;
    }

    public bool IsResetOnLoad()
    {
        return _resetOnLoad;
    }

    internal void SetResetOnLoad(bool value)
    {
        _resetOnLoad = value;
    }

    /// <summary>
    /// Gets the banked program number for this state
    /// </summary>
    public int GetBankedProgramNumber()
    {
        return _bankedProgramNumber;
    }

    /// <summary>
    /// Sets the banked program number for this state
    /// </summary>
    public void SetBankedProgramNumber(int value)
    {
        _bankedProgramNumber = value;
    }

    public BasicColor GetColor()
    {
        return _color;
    }

    /// <summary>
    /// Only colour changes and Update tell the owner; the other internal setters do not mark it
    /// dirty.
    /// </summary>
    public void SetColor(BasicColor value)
    {
        _color = value;
        MakeDirty();
    }

    /// <summary>
    /// Reads the older settings key and converts it to the banked form; it is write-only so it is
    /// never saved back.
    /// </summary>
    [Configurable("programNumber", IsHidden = true)]
    private int OldProgramNumber
    {
        set
        {
            _bankedProgramNumber = ProgramNumberConverter.NormalizeBankValue(value);
        }
    }


    /// <summary>
    /// Update the details of this state
    /// </summary>
    public void Update(string name, int bankedProgramNumber, bool resetOnLoad)
    {
        _name = name;
        _bankedProgramNumber = bankedProgramNumber;
        _resetOnLoad = resetOnLoad;
        MakeDirty();
    }

    /// <summary>
    /// Despite its name this stores the snapshot: every bound object records this state's id, then
    /// the rack marks it current and saved.
    /// </summary>
    public void Remove()
    {
        EnumerableExtensions2.ForEach<IStatefulObject>(GetOwner().EnumerateBindings(), (store) =>
        {
            store.GetStateStore().SetCurrentStateId(_id);
        });
        GetOwner().SetCurrentState(this);
        GetOwner().MarkModified(false, ModifySource.StateSaved);
        HostController.GetInstance().GetAudioEngine().RaiseLog(string.Format(ExeResources.StateSaved, GetName()), LogLevel.Notice);
    }

    /// <summary>
    /// Determines if this state is the currently active one
    /// </summary>
    public bool IsCurrent()
    {
        // Throws if the state has no owner rack.
        return GetOwner().GetCurrentState() == this;
    }
}
