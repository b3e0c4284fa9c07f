namespace GuiKit
{
	/// <summary>
	/// Something that runs commands by id. GetCommandState returns 0 for an id it does not handle.
	/// </summary>
	public interface ICommandTarget
	{
		CommandState GetCommandState(string command);
		string GetCommandText(string command);
		bool ExecuteCommand(string command, object param);
	}
}
