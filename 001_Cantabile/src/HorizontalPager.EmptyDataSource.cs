/*
 * A data source with no items: zero count and widths, no views, recycling ignored.
 */
using GuiKit.Composited;

partial class HorizontalPager
{
	private sealed class EmptyDataSource : IPagerDataSource
	{
		public int GetCount()
		{
			return 0;
		}

		public View CreateView(int index)
		{
			return null;
		}

		public double GetItemSize(int index)
		{
			return 0;
		}

		public void RecycleView(View view)
		{ }
	}
}
