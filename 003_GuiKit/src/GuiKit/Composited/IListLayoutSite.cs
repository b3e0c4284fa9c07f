namespace GuiKit.Composited
{
	/// <summary>
	/// What a list layout may ask of the list view that hosts it.
	/// </summary>
	public interface IListLayoutSite
	{
		IListProvider Provider { get; }
		double PixelScale { get; }
		Rectangle ContentBounds { get; }
		Size MeasureItem(int index);
		void UpdateContentSize();
		void PositionItems();
		void ReloadData();
	}
}
