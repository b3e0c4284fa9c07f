namespace GuiKit.Composited
{
	/// <summary>
	/// The position of one item as produced by an IListLayout.
	/// </summary>
	public struct ListItemLayout
	{
		public int item;
		public Rectangle position;
	}
}
