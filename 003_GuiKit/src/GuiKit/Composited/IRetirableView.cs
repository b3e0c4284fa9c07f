namespace GuiKit.Composited
{
	/// <summary>
	/// A list item view told when the list takes it off screen and keeps it for reuse.
	/// </summary>
	public interface IRetirableView
	{
		void OnViewRetired();
	}
}
