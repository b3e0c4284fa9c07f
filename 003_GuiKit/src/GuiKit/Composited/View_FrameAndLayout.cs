/*
 * Keeps each view's frame, bounds and host position consistent, and converts between local, host
 * and screen coordinates. Setting a frame invalidates the old and new areas, recomputes host
 * offsets down the subtree and, when the size changed, runs layout synchronously through
 * OnBoundsChanged. A host coordinate is the local point plus the total content offset, times the
 * resolved scale, plus the host offset; every conversion between views goes through it. Deferred
 * layout is flagged by OnLayoutChanged and run by LayoutSubviewsIfNeeded.
 */
using System.Linq;

namespace GuiKit.Composited {
	public partial class View {
		#region Frame
		public virtual Rectangle Frame {
			get { return frame; }
			set {
				// Negative sizes are clamped to zero before the comparison.
				if (value.Width < 0) value.Width = 0;
				if (value.Height < 0) value.Height = 0;
				var boundsChanged = frame.Size != value.Size;
				if (host != null) {
					if (frame != value) {
						// The area under the old frame is repainted before the frame changes, and
						// the new area after.
						InvalidateSuper();
						frame = value;
						UpdateFrameScreenPosition();
						if (boundsChanged) {
							Invalidate();
						} else {
							InvalidateSuper();
						}
					}
				} else {
					frame = value;
					UpdateFrameScreenPosition();
				}
				// A size change triggers layout, while a pure move only notifies clipped-bounds
				// listeners. This tail runs even when the frame is unchanged.
				if (boundsChanged) {
					OnBoundsChanged();
				} else if (wantsOnClippedBoundsChanged) {
					OnClippedBoundsChanged();
				}
				OnFrameChanged();
				if (host != null) {
					host.FireClippedBoundsChange(this);
				}
			}
		}

		/// <summary>
		/// The frame snapped to device pixels in the superview's space. A root returns its raw
		/// frame.
		/// </summary>
		public Rectangle PixelAlignedFrame {
			get {
				if (superview != null) {
					return superview.AlignToPixel(Frame);
				}
				return frame;
			}
		}

		/// <summary>
		/// The local visible area: its origin is the negated total offset and its size is the frame
		/// size divided by ContentScale. Example: frame 200x100, ContentScale 2 and zero offset
		/// give (0,0,100,50).
		/// </summary>
		public Rectangle Bounds {
			get { return new Rectangle(-TotalContentOffset, frame.Size / ContentScale); }
		}

		/// <summary>
		/// Intersected recursively with every ancestor's clipped bounds, converted into this view's
		/// coordinates.
		/// </summary>
		public Rectangle ClippedBounds {
			get {
				var bounds = Bounds;
				if (Superview != null) {
					var superviewBoundsInMyCoords = Superview.ConvertCoordsTo(this, Superview.ClippedBounds);
					bounds.Intersect(superviewBoundsInMyCoords);
				}
				return bounds;
			}
		}

		public Rectangle ContentBounds {
			get { return Bounds.ApplyInsets(ContentInsets); }
		}

		/// <summary>
		/// Layout runs here synchronously and clears any pending layout flag.
		/// </summary>
		/// <summary>
		/// Raised after the bounds changed and the subviews were laid out.
		/// </summary>
		public event System.Action BoundsChanged;

		/// <summary>
		/// Layout runs synchronously here and clears layoutPending, so LayoutSubviewsIfNeeded does
		/// not run this view's pending layout again.
		/// </summary>
		protected virtual void OnBoundsChanged() {
			LayoutSubviews();
			layoutPending = false;
			if (superview != null) {
				superview.OnSubViewBoundsChanged(this);
			}
			if (wantsOnClippedBoundsChanged) {
				OnClippedBoundsChanged();
			}
			BoundsChanged?.Invoke();
		}

		internal void RaiseClippedBoundsChanged() {
			OnClippedBoundsChanged();
		}

		bool wantsOnClippedBoundsChanged;
		/// <summary>
		/// Host registration is kept in step here, and is redone in SetHost when the host changes.
		/// </summary>
		protected bool NotifyOnClippedBoundsChanged {
			get { return wantsOnClippedBoundsChanged; } 
			set {
				if (wantsOnClippedBoundsChanged == value) {
					return;
				}
				wantsOnClippedBoundsChanged = value;
				if (host != null) {
					host.RegisterForOnClippedBoundsChanged(this, wantsOnClippedBoundsChanged);
				}
			}
		}

		protected virtual void OnClippedBoundsChanged() {
		}

		protected virtual void OnSubViewBoundsChanged(View subview) {
		}

		protected virtual void OnFrameChanged() {
		}
		#endregion Frame
		#region Resolved Frame
		// HostOffset is the offset of this view within the host, in host (native) coordinates
		public Vector HostOffset { get { return frameScreenPosition; } }

		/// <summary>
		/// Derives the host offset from the superview's host offset, content offset and scale,
		/// snapped with WindowScale, then recurses into children. Example: frame top-left (5,5),
		/// superview offset zero, scale 2 and host offset (10,20): (5,5) times 2 is (10,10), plus
		/// (10,20) gives (20,30) before snapping.
		/// </summary>
		private void UpdateFrameScreenPosition() {
			var prevPos = frameScreenPosition;
			if (superview == null) {
				frameScreenPosition = Frame.TopLeft;
			} else {
				frameScreenPosition = ((Frame.TopLeft + superview.TotalContentOffset) * superview.ResolvedScale)
					.Snap(WindowScale) + superview.HostOffset;
			}
			if (frameScreenPosition != prevPos && wantsOnClippedBoundsChanged) {
				OnClippedBoundsChanged();
			}
			OnDescendentFrameSet();
		}

		private void OnDescendentFrameSet() {
			for (int i = 0; i < subviews.Count; i++)
				subviews[i].UpdateFrameScreenPosition();
		}
		#endregion Resolved Frame
		#region Virtual Methods & Pixel Alignment
		/// <summary>
		/// Round-trips through host coordinates so that the result lands on a device pixel
		/// boundary.
		/// </summary>
		public Vector AlignToPixel(Vector pt) {
			return FromHost(ToHost(pt).Snap(WindowScale));
		}
		public Rectangle AlignToPixel(Rectangle rc) {
			return FromHost(ToHost(rc).Snap(WindowScale));
		}

		/// <summary>
		/// Example: host offset (10,20), total offset (-5,0) and scale 2 map (5,5) to (10+0*2,
		/// 20+5*2) = (10,30). FromHost is the exact inverse.
		/// </summary>
		public Vector ToHost(Vector point) {
			return HostOffset + ((point + TotalContentOffset) * ResolvedScale);
		}
		public Vector FromHost(Vector point) {
			return ((point - HostOffset) / ResolvedScale - TotalContentOffset);
		}

		public Rectangle ToHost(Rectangle rect) {
			var size = rect.Size * ResolvedScale;
			var vec = ToHost(rect.TopLeft);
			return new Rectangle(vec, size);
		}
		public Rectangle FromHost(Rectangle rect) {
			var size = rect.Size / ResolvedScale;
			var vec = FromHost(rect.TopLeft);
			return new Rectangle(vec, size);
		}

		public Vector ToScreenNative(Vector point) {
			if (host == null) {
				return point;
			}
			return host.ToScreen(ToHost(point));
		}
		public Vector FromScreenNative(Vector point) {
			if (host == null) {
				return point;
			}
			return FromHost(host.ToClient(point));
		}
		/// <summary>
		/// Converts both corners, so the size reflects any scaling between the two spaces.
		/// </summary>
		public Rectangle ToScreenNative(Rectangle rect) {
			var tl = ToScreenNative(rect.TopLeft);
			var br = ToScreenNative(rect.BottomRight);
			return new Rectangle(tl, (br - tl).ToSize());
		}
		public Rectangle FromScreenNative(Rectangle rect) {
			var tl = FromScreenNative(rect.TopLeft);
			var br = FromScreenNative(rect.BottomRight);
			return new Rectangle(tl, (br - tl).ToSize());
		}

		/// <summary>
		/// Goes through host coordinates, so the two views need only share a host, not a line of
		/// ancestry.
		/// </summary>
		public Rectangle ConvertCoordsTo(View targetView, Rectangle bounds) {
			return new Rectangle {
				TopLeft = ConvertCoordsTo(targetView, bounds.TopLeft),
				BottomRight = ConvertCoordsTo(targetView, bounds.BottomRight)
			};
		}

		public Vector ConvertCoordsTo(View targetView, Vector pt) {
			return targetView.FromHost(ToHost(pt));
		}
		#endregion
		#region Layout Logic
		protected override double GetOuterPixelScale() {
			return SuperviewResolvedScale * WindowScale;
		}

		protected override void OnLayout(Rectangle newPosition) {
			Frame = newPosition;
		}

		/// <summary>
		/// The default measured size when a subclass supplies none.
		/// </summary>
		protected override Size OnMeasure(double parentWidth, double parentHeight) {
			return new Size(100, 44);
		}

		/// <summary>
		/// Tells the superview that its layout content changed, so it can re-measure.
		/// </summary>
		public override void OnMeasureChanged() {
			base.OnMeasureChanged();
			if (Superview != null) {
				Superview.OnLayoutContentChanged();
			}
		}

		protected virtual void OnLayoutContentChanged() {
		}

		/// <summary>
		/// Defers layout: marks it pending and asks the host to schedule it.
		/// </summary>
		public override void OnLayoutChanged() {
			base.OnLayoutChanged();
			layoutPending = true;
			if (host != null) {
				host.InvalidateLayout(this);
			}
		}

		/// <summary>
		/// Visits the whole subtree and lays out pending parents before their children.
		/// </summary>
		public void LayoutSubviewsIfNeeded() {
			if (layoutPending) {
				LayoutSubviews();
				layoutPending = false;
			}
			foreach (var x in subviews) {
				x.LayoutSubviewsIfNeeded();
			}
		}

		public virtual void LayoutSubviews() {

		}
		#endregion
	}
}
