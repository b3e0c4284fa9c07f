using System;
using System.Collections.Generic;
using System.Linq;
using GuiKit;
using GuiKit.Composited;

/// <summary>
/// The content of a list row: its subviews stand side by side in column slots. The first
/// subview (the leading icons) takes its own width; the others share the rest, each taking
/// as many shares as its ColumnSpan, so rows of one kind line up in columns. A view linked
/// to a target column ID (SetLinkTarget) spans from its own ID up to that column.
/// </summary>
public class RootLayout : LayoutContainer
{
	const double SlotSpacing = 4;

	readonly Dictionary<View, int> linkTargets = new Dictionary<View, int>();
	bool isDivider;

	public RootLayout()
	{
		Width = -1;
		Height = -1;
		Gravity = Gravity.Left | Gravity.CenterVertical;
	}

	/// <summary>
	/// Draws a thin line between the columns.
	/// </summary>
	public bool IsDivider
	{
		get { return isDivider; }
		set
		{
			isDivider = value;
			Invalidate();
		}
	}

	/// <summary>
	/// Sets how many columns the view spans.
	/// </summary>
	public void SetColumnSpan(View view, int span)
	{
		view.ColumnSpan = Math.Max(1, span);
		OnLayoutChanged();
	}

	/// <summary>
	/// Makes the view reach across to the column of the given ID.
	/// </summary>
	public void SetLinkTarget(View view, int targetId)
	{
		linkTargets[view] = targetId;
		OnLayoutChanged();
	}

	int Span(View v)
	{
		int target;
		if (linkTargets.TryGetValue(v, out target) && target > v.ID)
			return target - v.ID + 1;
		return Math.Max(1, v.ColumnSpan);
	}

	IEnumerable<View> Slots => SubViews.Where(v => !v.Gone);

	protected override Size OnMeasure(double parentWidth, double parentHeight)
	{
		double w = 0, h = 0;
		int n = 0;
		foreach (var v in Slots)
		{
			var s = v.Measure(double.MaxValue, parentHeight);
			w += s.Width;
			h = Math.Max(h, s.Height);
			n++;
		}
		return new Size(w + Math.Max(0, n - 1) * SlotSpacing, h) + Padding.TotalSize;
	}

	/// <summary>
	/// The cell of each visible subview, left to right.
	/// </summary>
	List<KeyValuePair<View, Rectangle>> Cells(Rectangle area)
	{
		var views = Slots.ToList();
		var cells = new List<KeyValuePair<View, Rectangle>>();
		if (views.Count == 0)
			return cells;
		double leadWidth = views[0].Measure(area.Width, area.Height).Width;
		cells.Add(new KeyValuePair<View, Rectangle>(views[0], new Rectangle(area.Left, area.Top, Math.Min(leadWidth, area.Width), area.Height)));
		int shares = views.Skip(1).Sum(Span);
		if (shares == 0)
			return cells;
		double x = area.Left + leadWidth + SlotSpacing;
		double share = Math.Max(0, area.Right - x - (views.Count - 2) * SlotSpacing) / shares;
		foreach (var v in views.Skip(1))
		{
			double w = share * Span(v);
			cells.Add(new KeyValuePair<View, Rectangle>(v, new Rectangle(x, area.Top, w, area.Height)));
			x += w + SlotSpacing;
		}
		return cells;
	}

	public override void LayoutSubviews()
	{
		foreach (var cell in Cells(ContentBounds))
		{
			var v = cell.Key;
			var r = cell.Value;
			var size = v.Measure(r.Width, r.Height);
			var gravity = v.GravityOverride != Gravity.None ? v.GravityOverride : Gravity;
			if (v.Width == -1)
				gravity = (gravity & Gravity.VerticalMask) | Gravity.FillHorizontal;
			if (v.Height == -1)
				gravity = (gravity & Gravity.HorizontalMask) | Gravity.FillVertical;
			v.Layout(r.ApplyGravity(new Size(Math.Min(size.Width, r.Width), Math.Min(size.Height, r.Height)), gravity));
		}
	}

	protected override void OnDraw(DrawingContext ctx)
	{
		base.OnDraw(ctx);
		if (!isDivider)
			return;
		var line = new Color(0x40808080u);
		foreach (var cell in Cells(ContentBounds).Skip(1))
			ctx.FillRectangle(new Rectangle(cell.Value.Left - SlotSpacing / 2, Bounds.Top, 1 / ResolvedScale, Bounds.Height), line);
	}
}
