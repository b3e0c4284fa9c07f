/*
 * Pairs an item index with the view currently showing it.
 */
using GuiKit.Composited;

partial class HorizontalPager
{
	private sealed class ItemSlot
	{
		public int Index;
		public View Container;
	}
}
