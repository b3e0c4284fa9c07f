namespace GuiKit
{
	/// <summary>
	/// An object that can be a Window's Content: it makes the client that shows it.
	/// </summary>
	public interface IWindowContentObject
	{
		IWindowClient CreateWindowClient();
	}
}
