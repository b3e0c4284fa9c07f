using System;

namespace GuiKit
{
	/// <summary>
	/// Base of every view that takes part in layout. Width and Height hold a fixed size, or -1 to
	/// fill the parent, or -2 (the default) to wrap the content. Measure and Layout work on the
	/// outer box, which includes the margins.
	/// </summary>
	public abstract class LayoutElement : ILayoutElement
	{
		/// <summary>
		/// Size values with a special meaning.
		/// </summary>
		public static class SizeType
		{
			public const double Star = -1;
			public const double Automatic = -2;
		}

		double width = SizeType.Automatic;
		double height = SizeType.Automatic;
		double minWidth, minHeight, maxWidth, maxHeight;
		double marginLeft, marginTop, marginRight, marginBottom;
		double weight = 1;
		int columnSpan = 1;
		int rowSpan = 1;
		Gravity gravityOverride;
		Visibility visibility;

		public double Width
		{
			get { return width; }
			set { if (width != value) { width = value; OnMeasureChanged(); } }
		}

		public double Height
		{
			get { return height; }
			set { if (height != value) { height = value; OnMeasureChanged(); } }
		}

		public double MinWidth
		{
			get { return minWidth; }
			set { if (minWidth != value) { minWidth = value; OnMeasureChanged(); } }
		}

		public double MinHeight
		{
			get { return minHeight; }
			set { if (minHeight != value) { minHeight = value; OnMeasureChanged(); } }
		}

		/// <summary>
		/// Zero means no limit.
		/// </summary>
		public double MaxWidth
		{
			get { return maxWidth; }
			set { if (maxWidth != value) { maxWidth = value; OnMeasureChanged(); } }
		}

		public double MaxHeight
		{
			get { return maxHeight; }
			set { if (maxHeight != value) { maxHeight = value; OnMeasureChanged(); } }
		}

		public double MarginLeft
		{
			get { return marginLeft; }
			set { if (marginLeft != value) { marginLeft = value; OnMeasureChanged(); } }
		}

		public double MarginTop
		{
			get { return marginTop; }
			set { if (marginTop != value) { marginTop = value; OnMeasureChanged(); } }
		}

		public double MarginRight
		{
			get { return marginRight; }
			set { if (marginRight != value) { marginRight = value; OnMeasureChanged(); } }
		}

		public double MarginBottom
		{
			get { return marginBottom; }
			set { if (marginBottom != value) { marginBottom = value; OnMeasureChanged(); } }
		}

		/// <summary>
		/// Share of the spare space a fill-parent element gets in a linear layout.
		/// </summary>
		public double Weight
		{
			get { return weight; }
			set { if (weight != value) { weight = value; OnMeasureChanged(); } }
		}

		public int ColumnSpan
		{
			get { return columnSpan; }
			set { if (columnSpan != value) { columnSpan = value; OnMeasureChanged(); } }
		}

		public int RowSpan
		{
			get { return rowSpan; }
			set { if (rowSpan != value) { rowSpan = value; OnMeasureChanged(); } }
		}

		/// <summary>
		/// Placement inside the space the container gives; None uses the container's gravity.
		/// </summary>
		public Gravity GravityOverride
		{
			get { return gravityOverride; }
			set { if (gravityOverride != value) { gravityOverride = value; OnMeasureChanged(); } }
		}

		/// <summary>
		/// The size the containing layout settled on in its last measure pass.
		/// </summary>
		public LayoutSize LayoutSize { get; set; }

		public Visibility Visibility
		{
			get { return visibility; }
			set
			{
				if (visibility == value)
					return;
				OnVisibilityChanging();
				visibility = value;
				OnVisibilityChanged();
				OnMeasureChanged();
			}
		}

		public bool Visible
		{
			get { return visibility == Visibility.Visible; }
			set { Visibility = value ? Visibility.Visible : Visibility.Gone; }
		}

		public bool Gone
		{
			get { return visibility == Visibility.Gone; }
			set { Visibility = value ? Visibility.Gone : Visibility.Visible; }
		}

		public EdgeInsets Margins
		{
			get { return new EdgeInsets(marginLeft, marginTop, marginRight, marginBottom); }
			set { marginLeft = value.Left; marginTop = value.Top; marginRight = value.Right; marginBottom = value.Bottom; OnMeasureChanged(); }
		}

		/// <summary>
		/// The outer size (margins included) this element wants in the space offered. A size of
		/// double.MaxValue means unconstrained.
		/// </summary>
		public Size Measure(double parentWidth, double parentHeight)
		{
			var margins = Margins;
			double availWidth = Available(parentWidth, margins.TotalWidth, width, maxWidth);
			double availHeight = Available(parentHeight, margins.TotalHeight, height, maxHeight);

			double w = width, h = height;
			bool wrapWidth = width < 0 && !(width == SizeType.Star && Utils.IsKnownSize(availWidth));
			bool wrapHeight = height < 0 && !(height == SizeType.Star && Utils.IsKnownSize(availHeight));
			if (width == SizeType.Star && !wrapWidth)
				w = availWidth;
			if (height == SizeType.Star && !wrapHeight)
				h = availHeight;

			if (wrapWidth || wrapHeight)
			{
				var insets = GetContentInsets();
				var content = OnMeasure(Shrink(availWidth, insets.TotalWidth), Shrink(availHeight, insets.TotalHeight));
				if (wrapWidth)
					w = content.Width + insets.TotalWidth;
				if (wrapHeight)
					h = content.Height + insets.TotalHeight;
			}

			w = Clamp(w, minWidth, maxWidth);
			h = Clamp(h, minHeight, maxHeight);
			return new Size(w + margins.TotalWidth, h + margins.TotalHeight);
		}

		/// <summary>
		/// Places the element in the outer box given, which includes its margins.
		/// </summary>
		public void Layout(Rectangle newPosition)
		{
			var r = newPosition.Deflate(Margins);
			if (r.Width < 0)
				r.Width = 0;
			if (r.Height < 0)
				r.Height = 0;
			OnLayout(r.Snap(GetOuterPixelScale()));
		}

		static double Available(double parent, double margins, double size, double max)
		{
			if (size >= 0)
				return size;
			double avail = Shrink(parent, margins);
			if (max > 0 && avail > max)
				avail = max;
			return avail;
		}

		static double Shrink(double size, double by)
		{
			if (!Utils.IsKnownSize(size))
				return size;
			return Math.Max(0, size - by);
		}

		static double Clamp(double size, double min, double max)
		{
			if (max > 0 && size > max)
				size = max;
			if (size < min)
				size = min;
			return size;
		}

		/// <summary>
		/// The size of the content for the space given (content insets already removed).
		/// </summary>
		protected virtual Size OnMeasure(double parentWidth, double parentHeight)
		{
			return Size.Empty;
		}

		protected virtual void OnLayout(Rectangle newPosition)
		{
		}

		/// <summary>
		/// Device pixels per unit in the coordinates the element is placed in.
		/// </summary>
		protected virtual double GetOuterPixelScale()
		{
			return 1;
		}

		protected virtual EdgeInsets GetContentInsets()
		{
			return EdgeInsets.Zero;
		}

		/// <summary>
		/// Called when the size this element wants may have changed.
		/// </summary>
		public virtual void OnMeasureChanged()
		{
		}

		/// <summary>
		/// Called when the element's children need to be placed again.
		/// </summary>
		public virtual void OnLayoutChanged()
		{
		}

		/// <summary>
		/// Both of the above, for a setting that changes the size and the placement of the children.
		/// </summary>
		protected void OnMeasureAndLayoutChanged()
		{
			OnMeasureChanged();
			OnLayoutChanged();
		}

		protected virtual void OnVisibilityChanging()
		{
		}

		protected virtual void OnVisibilityChanged()
		{
		}
	}
}
