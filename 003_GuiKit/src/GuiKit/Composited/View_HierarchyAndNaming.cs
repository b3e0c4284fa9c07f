/*
 * Owns the parent-child links and host attachment of views. SetSuperview updates a view's scale,
 * host offset and host when it is parented or removed. SetHost spreads the host to the whole
 * subtree and moves clipped-bounds and drop-format registrations with it. A copy of the subviews
 * sorted by z-order is cached and rebuilt lazily after changes.
 */
using System.Linq;
using System.Collections.Generic;

namespace GuiKit.Composited {
	public partial class View {
		ObservableList<View> subviews = new ObservableList<View>();
		List<View> subviewsByZOrder;

		public IList<View> SubViews {
			get { return subviews; }
		}

		/// <summary>
		/// Highest ZOrder comes first, with equal values kept in list order. Hit testing walks this
		/// list from the end, so the lowest ZOrder, and among equals the later subviews, are tested
		/// first.
		/// </summary>
		public IList<View> SubViewsByZOrder {
			get {
				if (subviewsByZOrder == null) {
					var groups = subviews.GroupBy(v => v.ZOrder).ToList();
					subviewsByZOrder = groups.OrderByDescending(g => g.Key).SelectMany(g => g).ToList();
				}
				return subviewsByZOrder;
			}
		}

		View superview;
		public View Superview { get { return superview; } }

		internal void SetSuperview(View value) {
			if (object.ReferenceEquals(superview, value)) {
				return;
			}
			// Leaving a parent repaints the old area and drops the cached bitmap, then marks the
			// whole bounds dirty for the next rasterization.
			if (superview != null) {
				InvalidateSuper();
				if (rasterized != null) {
					rasterized.Dispose();
					rasterized = null;
				}
				if (realized != null) {
					realized.Add(Bounds);
				}
			}
			// The view detaches from its host only when it is removed outright. Reparenting
			// switches hosts through the SetHost call below.
			if (value == null && superview != null) {
				SetHost(null);
			}
			superview = value;
			if (superview != null) {
				SetHost(superview.GetHost());
			}
			RecomputeScale();
			UpdateFrameScreenPosition();
			if (superview != null) {
				if (ResolvedRenderMode == RenderMode.Rasterized) {
					Invalidate();
				}
				InvalidateSuper();
			}
			OnSuperviewChanged();
		}

		public void RemoveFromSuperview() {
			if (superview != null) {
				superview.SubViews.Remove(this);
			}
		}

		protected virtual void OnSuperviewChanged() {
			foreach (var subview in subviews) {
				subview.OnSuperviewChainChanged();
			}
			updateSuperVisibility();
		}

		protected virtual void OnSuperviewChainChanged() {
			foreach (var subview in subviews) {
				subview.OnSuperviewChainChanged();
			}
			updateSuperVisibility();
		}

		IViewHost host;
		public Window ContainingWindow {
			get {
				if (GetHost() != null) {
					return GetHost().ContainingWindow;
				}
				return null;
			}
		}
		internal IViewHost GetHost() {
			return host;
		}
		/// <summary>
		/// Attaching recomputes scale and runs the bounds and frame hooks so the view is laid out
		/// for its new host. The same host is then set on every subview.
		/// </summary>
		internal void SetHost(IViewHost value) {
			if (object.ReferenceEquals(host, value)) {
				return;
			}
			var oldHost = host;
			if (host != null && value == null) {
				host.ViewDetaching(this);
				if (wantsOnClippedBoundsChanged) {
					host.RegisterForOnClippedBoundsChanged(this, false);
				}
			}

			host = value;

			if (host != null) {
				RecomputeScale();
				OnBoundsChanged();
				OnFrameChanged();
				if (wantsOnClippedBoundsChanged) {
					host.RegisterForOnClippedBoundsChanged(this, true);
				}
			}

			foreach (var view in SubViews) {
				view.SetHost(value);
			}

			OnHostChanged(oldHost);
		}

		/// <summary>
		/// Drop formats move from the old host to the new one, then super-visibility is
		/// re-resolved.
		/// </summary>
		internal virtual void OnHostChanged(IViewHost oldHost) {
			if (oldHost != null && dropFormats != null)
				oldHost.UpdateDropFormats(dropFormats, false);
			if (GetHost() != null && dropFormats != null)
				GetHost().UpdateDropFormats(dropFormats, true);
			updateSuperVisibility();
		}

		/// <summary>
		/// A View is attached when it is placed in a host.
		/// </summary>
		public bool IsHostAttached {
			get { return host != null; }
		}

		int zorder;

		/// <summary>
		/// Changing ZOrder clears the superview's cache, so SubViewsByZOrder is rebuilt on next
		/// access.
		/// </summary>
		public int ZOrder {
			get { return zorder; }
			set {
				if (zorder != value) {
					zorder = value;
					if (superview != null) {
						superview.SubviewsZOrderChanged();
					}
				}
			}
		}

		void SubviewsZOrderChanged() {
			subviewsByZOrder = null;
		}
	}
}
