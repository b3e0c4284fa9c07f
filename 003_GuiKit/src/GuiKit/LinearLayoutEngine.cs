using System;
using System.Collections.Generic;
using System.Linq;

namespace GuiKit
{
	/// <summary>
	/// Measures and places children one after another along an axis. Shared by the composited and
	/// the forms LinearLayout.
	/// </summary>
	internal static class LinearLayoutEngine
	{
		static double Main(Size s, bool horz) => horz ? s.Width : s.Height;
		static double Cross(Size s, bool horz) => horz ? s.Height : s.Width;
		static Size Make(double main, double cross, bool horz) => horz ? new Size(main, cross) : new Size(cross, main);

		/// <summary>
		/// Sets each visible child's LayoutSize and returns the size the layout wants, padding
		/// included. A parent size of double.MaxValue means unconstrained.
		/// </summary>
		public static Size Measure(IEnumerable<ILayoutElement> subViews, Orientation orientation, double spacing, EdgeInsets padding, double parentWidth, double parentHeight)
		{
			bool horz = orientation == Orientation.Horizontal;
			var children = subViews.Where(c => !c.Gone).ToList();
			double availMain = horz ? parentWidth : parentHeight;
			double availCross = horz ? parentHeight : parentWidth;
			double padMain = horz ? padding.TotalWidth : padding.TotalHeight;
			double padCross = horz ? padding.TotalHeight : padding.TotalWidth;
			if (Utils.IsKnownSize(availMain))
				availMain = Math.Max(0, availMain - padMain);
			if (Utils.IsKnownSize(availCross))
				availCross = Math.Max(0, availCross - padCross);
			if (children.Count == 0)
				return Make(padMain, padCross, horz);

			double totalSpacing = spacing * (children.Count - 1);
			double used = totalSpacing;
			double maxCross = 0;
			var fills = new List<ILayoutElement>();
			var sizes = new Dictionary<ILayoutElement, Size>();

			// Fixed and content-sized children first; fill children share what is left.
			foreach (var child in children)
			{
				double mainSpec = horz ? child.Width : child.Height;
				if (mainSpec == -1 && Utils.IsKnownSize(availMain))
				{
					fills.Add(child);
					continue;
				}
				double remaining = Utils.IsKnownSize(availMain) ? Math.Max(0, availMain - used) : availMain;
				var size = child.Measure(horz ? remaining : availCross, horz ? availCross : remaining);
				sizes[child] = size;
				used += Main(size, horz);
			}

			if (fills.Count > 0)
			{
				// Weighted share of the spare space; a child held by its min or max size drops out
				// and the rest is shared again.
				var pending = fills.ToList();
				double spare = Math.Max(0, availMain - used);
				while (pending.Count > 0)
				{
					double totalWeight = pending.Sum(c => WeightOf(c));
					bool constrained = false;
					foreach (var child in pending.ToList())
					{
						double share = totalWeight > 0 ? spare * WeightOf(child) / totalWeight : spare / pending.Count;
						var size = child.Measure(horz ? share : availCross, horz ? availCross : share);
						sizes[child] = size;
						if (Math.Abs(Main(size, horz) - share) > 0.5)
						{
							spare = Math.Max(0, spare - Main(size, horz));
							pending.Remove(child);
							constrained = true;
						}
					}
					if (!constrained)
						break;
				}
				foreach (var child in fills)
					used += Main(sizes[child], horz);
			}

			foreach (var child in children)
			{
				var size = sizes[child];
				double crossSpec = horz ? child.Height : child.Width;
				double cross = Cross(size, horz);
				if (crossSpec == -1 && Utils.IsKnownSize(availCross))
					cross = availCross;
				child.LayoutSize = Make(Main(size, horz), cross, horz);
				maxCross = Math.Max(maxCross, Cross(size, horz));
			}

			return Make(used + padMain, maxCross + padCross, horz);
		}

		static double WeightOf(ILayoutElement element)
		{
			var le = element as LayoutElement;
			return le != null ? le.Weight : 1;
		}

		/// <summary>
		/// Places the visible children inside bounds (padding not yet removed).
		/// </summary>
		public static void Layout(IEnumerable<ILayoutElement> subViews, Orientation orientation, double spacing, EdgeInsets padding, Gravity gravity, Rectangle bounds)
		{
			bool horz = orientation == Orientation.Horizontal;
			Measure(subViews, orientation, spacing, padding, bounds.Width, bounds.Height);
			var inner = bounds.Deflate(padding);
			var children = subViews.Where(c => !c.Gone).ToList();
			if (children.Count == 0)
				return;

			double used = spacing * (children.Count - 1) + children.Sum(c => Main(c.LayoutSize, horz));
			double extra = Math.Max(0, (horz ? inner.Width : inner.Height) - used);
			var mainGravity = horz ? gravity & Gravity.HorizontalMask : gravity & Gravity.VerticalMask;
			var crossGravity = horz ? gravity & Gravity.VerticalMask : gravity & Gravity.HorizontalMask;

			// The layout's own gravity moves the whole run along the axis.
			double pos = horz ? inner.Left : inner.Top;
			if (mainGravity == (horz ? Gravity.Right : Gravity.Bottom))
				pos += extra;
			else if (mainGravity == (horz ? Gravity.CenterHorizontal : Gravity.CenterVertical))
				pos += extra / 2;

			foreach (var child in children)
			{
				double main = Main(child.LayoutSize, horz);
				var cell = horz
					? new Rectangle(pos, inner.Top, main, inner.Height)
					: new Rectangle(inner.Left, pos, inner.Width, main);
				var g = child.GravityOverride;
				if (g == Gravity.None)
					g = crossGravity;
				child.Layout(cell.ApplyGravity(child.LayoutSize, g));
				pos += main + spacing;
			}
		}
	}
}
