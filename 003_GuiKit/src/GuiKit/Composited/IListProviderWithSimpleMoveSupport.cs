namespace GuiKit.Composited
{
	/// <summary>
	/// A list provider that moves one item at a time; ListView turns multi-item moves into single
	/// steps bracketed by WillMove and DidMove.
	/// </summary>
	public interface IListProviderWithSimpleMoveSupport
	{
		bool CanMove(int from, int to);
		void WillMove();
		void Move(int from, int to);
		void DidMove();
	}
}
