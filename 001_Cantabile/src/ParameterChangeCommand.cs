/// <summary>
/// Undoable edit of a scene's name, banked program number and reset-on-load flag: the constructor
/// records the scene's current three values along with the new ones, Apply passes the new set to
/// Update, and Revert passes the old set back, so a revert restores exactly what was there when the
/// command was created.
/// </summary>
internal sealed class ParameterChangeCommand : ReversibleAction<RackDocument>
{
    Scene __scene;
    string __oldValue;
    string __newValue;
    int __oldIndex;
    int __newIndex;
    bool __oldHeld;
    bool __newHeld;

    public ParameterChangeCommand(Scene pw, string value, int index, bool isHeld)
    {
        SetName(Localizer.Localize(StringTable2.cca(-1952090517)));

        this.__scene = pw;
        this.__oldValue = pw.GetName();
        this.__oldIndex = pw.GetBankedProgramNumber();
        this.__oldHeld = pw.IsResetOnLoad();

        this.__newValue = value;
        this.__newIndex = index;
        this.__newHeld = isHeld;
    }

    public override void Apply(RackDocument document)
    {
        __scene.Update(__newValue, __newIndex, __newHeld);
    }

    public override void Revert(RackDocument document)
    {
        __scene.Update(__oldValue, __oldIndex, __oldHeld);
    }
}
