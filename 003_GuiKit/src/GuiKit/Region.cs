using System;
using System.Collections.Generic;
using SkiaSharp;

namespace GuiKit
{
	/// <summary>
	/// An area made of rectangles, used to collect the dirty parts of a view.
	/// </summary>
	public class Region
	{
		readonly List<Rectangle> rects = new List<Rectangle>();

		/// <summary>
		/// True when the region covers nothing.
		/// </summary>
		public bool IsNull => rects.Count == 0;

		public void Add(Rectangle r)
		{
			if (r.IsEmpty)
				return;
			// A rectangle already covered adds nothing; one that covers others replaces them.
			foreach (var existing in rects)
			{
				if (existing.Contains(r))
					return;
			}
			rects.RemoveAll(existing => r.Contains(existing));
			rects.Add(r);
		}

		public void Clear()
		{
			rects.Clear();
		}

		public bool IntersectsWith(Rectangle r)
		{
			foreach (var existing in rects)
			{
				if (existing.IntersectsWith(r))
					return true;
			}
			return false;
		}

		public void Scale(double scale)
		{
			for (int i = 0; i < rects.Count; i++)
				rects[i] = rects[i].Scale(scale);
		}

		public void Offset(Vector offset)
		{
			for (int i = 0; i < rects.Count; i++)
				rects[i] = rects[i].Offset(offset);
		}

		/// <summary>
		/// The region in device pixels: each rectangle moved by <paramref name="offset"/>, scaled,
		/// and grown to whole pixels.
		/// </summary>
		public SKRegion ToSK(double scale, Vector offset)
		{
			var region = new SKRegion();
			foreach (var r in rects)
			{
				var px = r.Offset(offset).Scale(scale).RoundOut();
				region.Op(new SKRectI((int)px.Left, (int)px.Top, (int)px.Right, (int)px.Bottom), SKRegionOperation.Union);
			}
			return region;
		}
	}
}
