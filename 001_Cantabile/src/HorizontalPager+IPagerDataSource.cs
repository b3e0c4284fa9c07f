/*
 * Supplies pager item counts, widths and views, and takes views back.
 */
using GuiKit.Composited;

partial class HorizontalPager
{
	public interface IPagerDataSource
	{
		int GetCount();
		View CreateView(int index);
		double GetItemSize(int index);
		void RecycleView(View view);
	}
}
