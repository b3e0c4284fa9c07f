using System.Collections.Generic;

namespace GuiKit.Forms
{
	/// <summary>
	/// Puts its subviews in the same padded area, each placed by its gravity.
	/// </summary>
	public class FrameLayout : ViewGroup, IFrameLayout
	{
		IEnumerable<ILayoutElement> IFrameLayout.SubViews => SubViews;

		protected override Size OnMeasure(double parentWidth, double parentHeight)
		{
			return FrameLayoutEngine.Measure(this, parentWidth, parentHeight);
		}

		protected override void OnLayout(Rectangle newPosition)
		{
			base.OnLayout(newPosition);
			FrameLayoutEngine.Layout(this, newPosition);
		}
	}
}
