namespace GuiKit.Composited
{
	/// <summary>
	/// How moving the current item of a ListView changes the selection.
	/// </summary>
	public enum SelectMode
	{
		Move,
		Select,
		Extend,
		Toggle,
	}
}
