namespace GuiKit.Composited
{
	/// <summary>
	/// Supplies the items shown by a ListView.
	/// </summary>
	public interface IListProvider
	{
		void SetList(ListView list);
		int GetItemCount();
		double GetItemHeight(int index);
		View GetItemView(int index);
		bool IsHeaderItem(int index);
		void OnItemClicked(int index, PointerKind pointerKind);
	}
}
