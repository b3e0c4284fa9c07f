namespace GuiKit
{
	/// <summary>
	/// A view that names the command context it belongs to.
	/// </summary>
	public interface IProvideCommandContext
	{
		string GetCommandContext();
	}
}
