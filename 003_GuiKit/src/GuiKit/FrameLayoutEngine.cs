/*
 * Sizes and positions a frame layout's children, which all share one padded area rather than being
 * stacked. Measure sets each visible child's LayoutSize. Layout runs Measure on the target
 * rectangle first, then places every child inside the padding by gravity, so it relies on the
 * sizes Measure just wrote.
 */
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GuiKit
{
	/// <summary>
	/// A helper class for creating a FrameLayout
	/// </summary>
	[ComVisible(false)]
	public static class FrameLayoutEngine
	{
		public static Size Measure(IFrameLayout This, double parentWidth, double parentHeight)
		{
			List<ILayoutElement> remainders = new List<ILayoutElement>();

			// Width and height are the space left for children after padding. An unknown size is
			// left unchanged, so it can still be matched against double.MaxValue below.
			double width = parentWidth;
			double height = parentHeight;
			if (Utils.IsKnownSize(width))
				width -= This.Padding.TotalWidth;
			if (Utils.IsKnownSize(height))
				height -= This.Padding.TotalHeight;

			var stack_views = This.SubViews.Where(a => !a.Gone);
			if (!stack_views.Any())
				return This.Padding.TotalSize;

			//measure all the explicit sized elements.
			//so we can use their size to size ithe implicit elements
			bool gotFirstWidth = false;
			double greatestWidth = 0;
			double greatestHeight = 0;
			foreach (ILayoutElement element in stack_views)
			{
				Size wantedSize = element.Measure(parentWidth, parentHeight);
				double setWidth;
				double setHeight;

				// Compute the width.
				if (element.Width == -1)
				{
					// A child with Width -1 fills the available width. If that width is unbounded,
					// the child is deferred to the second pass and skips the height step.
					if (width == double.MaxValue)
					{
						remainders.Add(element);
						continue;
					}
					else
						setWidth = width;
				}
				else
				{
					setWidth = wantedSize.Width;
				}

				// Compute the height.
				if (element.Height == -1)
				{
					if (height == double.MaxValue)
					{
						remainders.Add(element);
						continue;
					}
					else
						setHeight = height;
				}
				else
				{
					setHeight = wantedSize.Height;
				}

				// Set the layout size.
				element.LayoutSize = new Size(setWidth, setHeight);

				if (!gotFirstWidth)
				{
					greatestWidth = element.LayoutSize.Width;
					greatestHeight = element.LayoutSize.Height;
					gotFirstWidth = true;
				}
				else
				{
					greatestWidth = System.Math.Max(greatestWidth, element.LayoutSize.Width);
					greatestHeight = System.Math.Max(greatestHeight, element.LayoutSize.Height);
				}
			}

			// Deferred children take the largest size seen in the first pass. For example,
			// children of 40x20 and 60x10 give a fill-width child a width of 60, or 0 if the first
			// pass measured none.
			foreach (ILayoutElement element in remainders)
			{
				Size wantedSize = element.Measure(parentWidth, parentHeight);
				double w = 0;
				if (element.Width == -1)
				{
					if (gotFirstWidth)
						w = greatestWidth;
				}
				else
					w = wantedSize.Width;

				double h = 0;
				if (element.Height == -1)
				{
					if (gotFirstWidth)
						h = greatestHeight;
				}
				else
					h = wantedSize.Height;

				element.LayoutSize = new Size(w, h);
			}

			// Only an unbounded dimension is reported, as the largest child plus padding.
			Size newSize = Size.Empty;
			if (width == double.MaxValue)
				newSize.Width = This.SubViews.Max(a => a.LayoutSize.Width) + This.Padding.TotalWidth;
			if (height == double.MaxValue)
				newSize.Height = This.SubViews.Max(a => a.LayoutSize.Height) + This.Padding.TotalHeight;
			return newSize;
		}

		public static void Layout(IFrameLayout This, Rectangle newPosition)
		{
			Measure(This, newPosition.Width, newPosition.Height);
			newPosition = newPosition.ApplyInsets(This.Padding);

			foreach (ILayoutElement element in This.SubViews)
			{
				Gravity g = element.GravityOverride;
				// A zero override makes the child use the frame's own gravity.
				if (g == 0)
					g = This.Gravity;

				Size size = element.LayoutSize;
				Rectangle rect = newPosition.ApplyGravity(size, g);
				element.Layout(rect);
			}
		}
	}
}
