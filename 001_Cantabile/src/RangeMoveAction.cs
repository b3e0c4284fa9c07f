/// <summary>
/// Undoable change of a scene's banked program number: the old number is read when the action is
/// created, Apply sets the new one and Revert restores the old one, both keeping the scene's name
/// and reset-on-load flag.
/// </summary>
internal sealed class RangeMoveAction : ReversibleAction<RackDocument>
{
	Scene _scene;
	int _newProgramNumber;
	int _oldProgramNumber;

	public RangeMoveAction(Scene scene, int newProgramNumber)
	{
		SetName(StringTable2.cca(-1952155254));
		_scene = scene;
		_newProgramNumber = newProgramNumber;
		_oldProgramNumber = _scene.GetBankedProgramNumber();
	}

	public override void Apply(RackDocument document)
	{
		_scene.Update(_scene.GetName(), _newProgramNumber, _scene.IsResetOnLoad());
	}

	public override void Revert(RackDocument document)
	{
		_scene.Update(_scene.GetName(), _oldProgramNumber, _scene.IsResetOnLoad());
	}
}
