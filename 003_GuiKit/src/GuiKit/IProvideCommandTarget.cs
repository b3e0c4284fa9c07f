namespace GuiKit
{
	/// <summary>
	/// A view or panel that hands out the target for a command id while it has the focus.
	/// </summary>
	public interface IProvideCommandTarget
	{
		ICommandTarget GetCommandTarget(string command);
	}
}
