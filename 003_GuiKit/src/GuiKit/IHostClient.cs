namespace GuiKit
{
	/// <summary>
	/// A window client that hosts a tree of composited views.
	/// </summary>
	public interface IHostClient
	{
		GuiKit.Composited.View RootView { get; set; }
	}
}
