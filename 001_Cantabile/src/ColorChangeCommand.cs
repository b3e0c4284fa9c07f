/*
 * Undoable scene color change: the constructor captures the scene's current color as the undo
 * value, Apply sets the new color, and Revert restores the captured one.
 */
using Cantabile;

internal sealed class ColorChangeCommand : ReversibleAction<RackDocument>
{
	Scene _scene;
	BasicColor _newColor;
	BasicColor _oldColor;

	public ColorChangeCommand(Scene scene, BasicColor color)
	{
		SetName(StringTable2.Get(-1952155254));
		_scene = scene;
		_newColor = color;
		_oldColor = _scene.GetColor();
	}

	public override void Apply(RackDocument document)
	{
		_scene.SetColor(_newColor);
	}

	public override void Revert(RackDocument document)
	{
		_scene.SetColor(_oldColor);
	}
}
