using System.Collections.Generic;

namespace GuiKit.Composited
{
	/// <summary>
	/// Arranges the items of a ListView and maps between item indices and positions.
	/// </summary>
	public interface IListLayout
	{
		void SetSite(IListLayoutSite site);
		int CurrentItemCount { get; }
		void StartUpdates();
		void EndUpdates();
		void ReloadItems();
		void RemeasureItem(int index);
		void InsertItem(int index);
		void DeleteItem(int index);
		int NavigateStep(int from, int dx, int dy);
		int NavigatePage(int from, int direction, double pageSize);
		Size ContentSize { get; }
		bool HitTest(Vector pt, out int item);
		void OnBoundsChanged();
		Rectangle GetItemRect(int item);
		IEnumerable<ListItemLayout> GetLayout(Rectangle bounds);
		int ConvertInsertMarker(int target, Gravity edge);
	}
}
