/*
 * Implements the core of a composited view tree. Each view owns an ordered list of subviews, a
 * frame in its superview's coordinates, a content offset, insets and a scale, and it can be
 * attached to a host that schedules layout, painting and focus. Changes to scale or parentage flow
 * down the tree and recompute resolved scales and host offsets. Invalidations flow up to the host
 * and mark the dirty regions of rasterized ancestors on the way. Each view resolves a render mode
 * from its own setting and its ancestors, and a rasterized view repaints only its dirty region
 * into a cached bitmap.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GuiKit.DataTransfer;
using SkiaSharp;

namespace GuiKit.Composited {
	public partial class View : LayoutElement, IDropHandler, IDisposable, AnimationTimer.IListener, IWindowContentObject {
		/// <summary>
		/// Shared counter for runtime ids: the first view constructed gets 20, the next 21, and ids
		/// are never reused.
		/// </summary>
		private static int LastAutomationRuntimeId = 20;

		public int AutomationRuntimeId { get; private set; }

		void InitAutomationRuntimeId() {
			AutomationRuntimeId = LastAutomationRuntimeId++;
		}

		/// <summary>
		/// The subview list callbacks are installed here. Until they are, adding to the subviews
		/// list would not parent the child.
		/// </summary>
		public View() : base() {
			InitAutomationRuntimeId();
			#region InitializeSubmodule ViewHierarchy
			InitializeSubmodule_ViewHierarchy();
			#endregion InitializeSubmodule ViewHierarchy
			viewFont = DefaultFont;
			Interactive = true;
		}

		/// <summary>
		/// The finalizer and Dispose both go through the virtual Dispose(bool), where false means
		/// the call came from finalization.
		/// </summary>
		~View() {
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing) {
		}

		public void Dispose() {
			Dispose(true);
		}

		public override string ToString() {
			var s = $"{GetType().Name} Frame={Frame} Bounds={Bounds}";
			if (!string.IsNullOrEmpty(DebugName)) {
				s += $" DebugName=[{DebugName}]";
			}
			return s;
		}

		#region View Hierarchy and Naming
		/// <summary>
		/// Wires the subviews list so that every insertion, removal or move keeps parent links,
		/// focus, the z-order cache and layout in step with the list.
		/// </summary>
		void InitializeSubmodule_ViewHierarchy() {
			subviews.onItemAdded = (_, child) => {
				// A view belongs to only one superview, so remove it from its current parent
				// before adding it elsewhere.
				if (child.Superview != null) {
					throw new InvalidOperationException("View is already parented.");
				}
				child.SetSuperview(this);
				subviewsByZOrder = null;
				OnLayoutContentChanged();
			};
			subviews.onItemRemoved = (_, child) => {
				// The focus target is captured before SetSuperview(null) below, because
				// FocusableSuperview walks the superview chain that detaching breaks.
				var hadFocus = false;
				View yieldFocus = null;
				if (child.FocusPresence != Presence.Absent) {
					hadFocus = true;
					yieldFocus = child.FocusableSuperview;
					var localFocusContainer = LocalFocusContainer;
					// When focus was inside the removed subtree, this clears the local focus of
					// the nearest local focus container of this view, not of the child.
					if (localFocusContainer != null) {
						localFocusContainer.ClearLocalFocus();
					}
				}
				child.SetSuperview(null);
				// Host focus moves to the nearest focus-taking ancestor of the removed child, or
				// to null when there is none.
				if (hadFocus && host != null) {
					host.SetFocus(yieldFocus);
				}
				subviewsByZOrder = null;
				OnLayoutContentChanged();
			};
			subviews.onItemMoved = (from, to) => {
				subviewsByZOrder = null;
				OnLayoutContentChanged();
			};
		}

		/// <summary>
		/// Replaces all subviews: Clear runs the removal hook for each old child, then each new
		/// child goes through the add hook.
		/// </summary>
		public IEnumerable<View> InitSubViews {
			set {
				subviews.Clear();
				subviews.AddRange(value);
			}
		}
		#endregion View Hierarchy and Naming

		#region View Layout
		/// <summary>
		/// Backing value for ContentScale; it is multiplied into the superview's resolved scale to
		/// give scale.
		/// </summary>
		double increment = 1.0f;

		// Content Transform
		Vector userOffset = Vector.Zero;
		/// <summary>
		/// Backing value for ContentSize. Insets are kept separately and added in by
		/// TotalContentSize.
		/// </summary>
		Size scrollSize = Size.Empty;
		EdgeInsets scrollInsets = EdgeInsets.Zero;

		// Resolved Transform
		double scale = 1.0f;
		/// <summary>
		/// Resolved scale times WindowScale, that is device pixels per content unit. With scale 2
		/// and window scale 1.5 it is 3.
		/// </summary>
		double pixelScale = 1.0f;

		// Rasterization
		RenderMode renderMode;
		/// <summary>
		/// Effective mode, set by UpdateRenderModeOverride, which maps MustRasterize to either
		/// Rasterized or Composited.
		/// </summary>
		RenderMode renderModeOverride;
		bool justRasterized = false;
		/// <summary>
		/// Cached bitmap from Rasterize. It is dropped when scale or superview changes so that it
		/// is rebuilt at the right pixel size.
		/// </summary>
		Bitmap rasterized;
		bool shouldClip = false;
		IDrawable background = null;

		// Layout State / Update
		internal bool layoutPending;

		// Frame, relative to superview, in DPI-independent coordinates
		Rectangle frame = new Rectangle();

		/// <summary>
		/// Top-left of this view in host coordinates, kept current by UpdateFrameScreenPosition and
		/// exposed as HostOffset.
		/// </summary>
		Vector frameScreenPosition;
		#endregion View Layout

		#region Mouse Events
		// Event Handling
		public bool SuppressLongTapEvents;
		#endregion Mouse Events

		#region Capture
		/// <summary>
		/// Set on a primary or alternate down and cleared on the matching up in
		/// DispatchPointerEvent.
		/// </summary>
		public static View LastClickedView;
		#endregion Capture
		#region View Focus
		/// <summary>
		/// Set only while YieldFocus runs, so the yielding view refuses focus in
		/// FindViewToTakeFocus.
		/// </summary>
		static View ShiftFocusFrom = null;

		bool takesFocus = false;

		Presence focusPresence = Presence.Absent;

		bool isFocusContainer = false;
		/// <summary>
		/// The descendant that holds the LocalFocus state bit while this view is a local focus
		/// container.
		/// </summary>
		View focusedView;
		#endregion View Focus
		#region View ID

		int id;

		public object Tag;

		public int ID {
			get { return id; }
			set { id = value; }
		}

		/// <summary>
		/// Searches descendants only, not this view, in the order AllSubViews yields them. Returns
		/// null when no id matches.
		/// </summary>
		public View FindViewByID(int id) {
			return AllSubViews(false).FirstOrDefault(i => i.ID == id);
		}
		#endregion View ID
		#region Rasterization

		/// <summary>
		/// Starting from view itself, the nearest view whose resolved mode is Rasterized or Direct
		/// decides the answer. Composited views defer upward, and reaching the root without a
		/// decision gives false.
		/// </summary>
		bool ShouldRasterize(View view) {
			if (view.renderModeOverride == RenderMode.Rasterized) {
				return true;
			}
			if (view.renderModeOverride == RenderMode.Direct) {
				return false;
			}
			if (view.Superview == null) {
				return false;
			}
			return ShouldRasterize(view.Superview);
		}

		/// <summary>
		/// Only MustRasterize depends on ancestors. At the root it becomes Rasterized; elsewhere it
		/// becomes Rasterized when ShouldRasterize finds a rasterizing ancestor, else Composited.
		/// Other modes pass through unchanged.
		/// </summary>
		void UpdateRenderModeOverride() {
			var oldRenderMode = renderModeOverride;
			if (renderMode != RenderMode.MustRasterize) {
				renderModeOverride = renderMode;
			} else if (Superview == null) {
				renderModeOverride = RenderMode.Rasterized;
			} else {
				var shouldRasterize = ShouldRasterize(Superview);
				renderModeOverride = shouldRasterize ? RenderMode.Rasterized : RenderMode.Composited;
			}
			// The dirty region exists only for rasterized views, so switching modes creates or
			// drops it and then repaints.
			if (oldRenderMode != renderModeOverride) {
				if (renderModeOverride == RenderMode.Rasterized) {
					realized = new Region();
				} else {
					realized = null;
				}
				Invalidate();
			}
		}

		public RenderMode ResolvedRenderMode {
			get { return renderModeOverride; }
		}

		public RenderMode RenderMode {
			get { return renderMode; }
			set {
				renderMode = value;
				UpdateRenderModeOverride();
			}
		}

		public double ContentScale {
			get { return increment; }
			set {
				if (increment != value) {
					increment = value;
					RecomputeScale();
				}
			}
		}

		public Vector ContentOffset {
			get { return userOffset; }
			set {
				if (userOffset != value) {
					userOffset = value;
					OnBoundsChanged();
					Invalidate();
					OnDescendentFrameSet();
				}
			}
		}

		public Size ContentSize {
			get { return scrollSize; }
			set {
				if (scrollSize != value) {
					scrollSize = value;
					OnContentSizeChanged();
				}
			}
		}

		public Size TotalContentSize {
			get { return scrollSize + scrollInsets.TotalSize; }
		}

		public Vector TotalContentOffset {
			get { return userOffset + scrollInsets.TopLeft; }
		}

		public EdgeInsets ContentInsets {
			get { return scrollInsets; }
			set {
				scrollInsets = value;
				OnDescendentFrameSet();
				OnContentSizeChanged();
			}
		}

		protected override EdgeInsets GetContentInsets() {
			return scrollInsets;
		}

		protected virtual void OnContentSizeChanged() {
			if (Superview != null) {
				Superview.OnSubViewContentSizeChanged(this);
			}
		}

		protected virtual void OnSubViewContentSizeChanged(View subview) {
		}

		/// <summary>
		/// Zooms about the centre of the visible area. Example: frame width 200, offset X -100, no
		/// insets, scale 1, factor 2. The centre cx is 100+100=200; at scale 2 the new offset is
		/// -(200-50) = -150, and the centre is again 150+50=200.
		/// </summary>
		public void ZoomBy(double factor) {
			if (factor == 1d) return;
			// With no offset the zoom is anchored at the top-left and only the scale changes.
			if (ContentOffset.Equals(Vector.Zero)) {
				ContentScale *= factor;
				return;
			}

			var cx = -(userOffset + scrollInsets.TopLeft) + frame.Size / 2.0d / ContentScale;
			// increment is set directly so that ContentScale on the next line already returns the
			// new scale, and RecomputeScale runs only once below.
			increment = increment * factor;
			userOffset = -(cx - (frame.Size / 2.0d) / ContentScale) - scrollInsets.TopLeft;

			// Offsets are clamped to zero or less, so zooming never moves content past the
			// top-left edge.
			if (userOffset.X > 0) userOffset.X = 0;
			if (userOffset.Y > 0) userOffset.Y = 0;

			RecomputeScale();
			OnBoundsChanged();
			Invalidate();
		}

		/// <summary>
		/// Falls back to the system scale while the view is not in a window.
		/// </summary>
		public double WindowScale {
			get {
				if (ContainingWindow == null) {
					return SystemMetrics.SystemScale;
				}
				return ContainingWindow.WindowScale;
			}
		}

		public double ResolvedScale {
			get { return scale; }
		}

		public double PixelScale {
			get { return pixelScale; }
		}

		public double SuperviewResolvedScale {
			get {
				if (Superview != null) {
					return Superview.ResolvedScale;
				}
				return 1f;
			}
		}

		/// <summary>
		/// Scale flows down the tree. Each view multiplies its parent's resolved scale by its own
		/// ContentScale, updates its children's host offsets, then recurses. Example: parent scale
		/// 2 and ContentScale 1.5 give 3.
		/// </summary>
		internal virtual void RecomputeScale() {
			if (Superview != null)
				scale = Superview.ResolvedScale * increment;
			else
				scale = increment;
			pixelScale = scale * WindowScale;
			OnDescendentFrameSet();
			foreach (var v in subviews) {
				v.RecomputeScale();
			}
			// The cached bitmap was rendered at the old scale, so it is discarded and rebuilt by
			// the next Rasterize.
			if (rasterized != null) {
				rasterized.Dispose();
				rasterized = null;
			}
			OnScaleChanged();
			OnBoundsChanged();
			OnLayoutChanged();
			Invalidate();
		}

		protected virtual void OnScaleChanged() {
		}

		/// <summary>
		/// True when any visible subview is not rasterized, whether it is a direct child or is
		/// reached through rasterized visible descendants. Hidden subtrees are ignored.
		/// </summary>
		public bool HasUnrasterizedSubViews {
			get {
				for (int i = 0; i < subviews.Count; i++) {
					if (subviews[i].Visible) {
						if (subviews[i].ResolvedRenderMode != RenderMode.Rasterized) {
							return true;
						} else {
							if (subviews[i].HasUnrasterizedSubViews) {
								return true;
							}
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Unlike HasUnrasterizedSubViews, this looks only at direct children.
		/// </summary>
		public bool HasCompositedSubViews {
			get {
				for (int i = 0; i < subviews.Count; i++) {
					if (subviews[i].Visible && subviews[i].ResolvedRenderMode == RenderMode.Composited)
						return true;
				}

				return false;
			}
		}

		/// Indicates whether View.Rasterize has been called since the last time
		/// the View was drawn.
		public bool JustRasterized {
			get { return justRasterized; }
			set { justRasterized = value; }
		}

		/// <summary>
		/// Renders into a bitmap sized to the frame in device pixels, redrawing only the dirty
		/// region collected in realized. Example: frame 50x20, superview scale 1 and window scale 2
		/// give a 100x40 bitmap. Returns null for an empty size, and returns the previous bitmap
		/// unchanged when nothing is dirty.
		/// </summary>
		public Bitmap Rasterize(RenderContext ctx) {
			var size = (PixelAlignedFrame.Size * SuperviewResolvedScale * WindowScale).Round();
			if (size.Width <= 0 || size.Height <= 0) {
				return null;
			}
			// A new or resized bitmap has no valid content, so the whole bounds are marked dirty.
			if (rasterized == null || rasterized.PixelSize != size) {
				if (rasterized != null) {
					rasterized.Dispose();
				}
				rasterized = new Bitmap((int)size.Width, (int)size.Height, ColorFormat.Platform);
				realized.Add(Bounds);
			}

			JustRasterized = false;
			if (!realized.IsNull) {
				using (var region = realized.ToSK(PixelScale, TotalContentOffset))
				using (var surface = rasterized.CreateSurface()) {
					// Drawing is clipped to the dirty region, so Clear and the render below leave
					// the rest of the cached pixels intact.
					surface.Canvas.ClipRegion(region, SkiaSharp.SKClipOperation.Intersect);
					using (var rctx = new SkiaDrawingContext(surface)) {
						var canvas = rctx.Canvas;
						// The scale and translate map the pixel-aligned frame's top-left to the
						// bitmap origin at device resolution.
						canvas.Scale((float)(SuperviewResolvedScale * WindowScale));
						canvas.Translate(
							(float)-PixelAlignedFrame.Left,
							(float)-PixelAlignedFrame.Top);
						rctx.Clear(Color.Clear);

						// Before IsRectDirty consults the region during rendering, it is moved by
						// ResolvedScale and HostOffset, the same transform ToHost applies.
						realized.Scale(ResolvedScale);
						realized.Offset(HostOffset);

						using (RenderContext context = new RenderContext(
							rctx,
							Superview == null ? PixelAlignedFrame : Superview.ToHost(this.PixelAlignedFrame))) {
							context.IsRectDirty = IsRectDirty;
							context.RenderView(this, RenderContext.RenderPass.Rasterize);
						}

						JustRasterized = true;
					}
				}
				// The region is emptied once rendered, so the next call repaints only new
				// invalidations.
				realized.Clear();
			}
			return rasterized;
		}

		bool IsRectDirty(Rectangle rect) {
			return realized.IntersectsWith(rect);
		}

		public bool ShouldClip {
			get { return shouldClip; }
			set { shouldClip = value; }
		}

		internal void DrawView(DrawingContext ctx) {
			OnDraw(ctx);
		}

		protected virtual void OnDraw(DrawingContext ctx) {
			// By default the view fills its pixel-aligned bounds with the background drawable for
			// the current control state.
			ctx.DrawDrawable(background, AlignToPixel(Bounds), ControlState);
		}

		public IDrawable Background {
			get { return background; }
			set {
				background = value;
				Invalidate();
			}
		}
		#endregion Rasterization
		#region Invalidation

		/// <summary>
		/// Only a composited view also marks the dirty regions of rasterized ancestors, so a
		/// rasterized or direct view does not dirty an ancestor's cached bitmap here.
		/// </summary>
		public void InvalidateSuper() {
			Invalidate(AlignToPixel(Bounds), ResolvedRenderMode == RenderMode.Composited);
		}

		/// <summary>
		/// Update and Redraw only schedule work on the host, and do nothing while the view is
		/// detached.
		/// </summary>
		public void Update() {
			if (host != null) {
				host.ScheduleLayout();
			}
		}

		public void Redraw() {
			if (host != null) {
				host.ScheduleRepaint();
			}
		}

		/// <summary>
		/// Marks dirty regions for every render mode except Direct.
		/// </summary>
		public void Invalidate() {
			Invalidate(AlignToPixel(Bounds), !(ResolvedRenderMode == RenderMode.Direct));
		}

		public void Invalidate(Rectangle r) {
			Invalidate(AlignToPixel(r), !(ResolvedRenderMode == RenderMode.Direct));
		}

		/// <summary>
		/// Walks up the tree, converting r into each superview's coordinates, until the root hands
		/// it to the host. The flag reaches a superview only through composited views, so a
		/// rectangle lands in the nearest rasterized ancestor's region but in none above it.
		/// </summary>
		private void Invalidate(Rectangle r, bool addRealizedCanvases) {
			// Nothing is tracked for detached or hidden views, or for empty rectangles.
			if (host == null || r.Width == 0 || r.Height == 0 || Visible == false) {
				return;
			}
			// Clipping views and views set to Rasterized drop rectangles that lie entirely outside
			// their bounds.
			if (ShouldClip || renderMode == RenderMode.Rasterized) {
				if (!r.Intersect(AlignToPixel(Bounds))) {
					return;
				}
			}
			if (ResolvedRenderMode == RenderMode.Rasterized && addRealizedCanvases) {
				if (realized != null) {
					realized.Add(r);
				}
			}
			if (Superview != null) {
				r = ConvertCoordsTo(Superview, r);
				Superview.Invalidate(r, addRealizedCanvases && ResolvedRenderMode == RenderMode.Composited);
			} else {
				host.InvalidateRect(ToHost(r));
			}
		}
		#endregion Invalidation

		#region Cursor
		public virtual void OnSetCursor(Vector pt) {
			Cursor.Kind = CursorKind.Arrow;
		}

		/// <summary>
		/// Converts between native screen coordinates and this view's local coordinates. Without a
		/// host, both directions return the value unchanged.
		/// </summary>
		public Vector CursorPosition {
			get { return FromScreenNative(Cursor.NativePosition); }
			set { Cursor.NativePosition = ToScreenNative(value); }
		}
		#endregion Cursor
		#region Visibility
		/// <summary>
		/// The old area is repainted while the view still counts as visible, because Invalidate
		/// returns early for hidden views.
		/// </summary>
		protected override void OnVisibilityChanging() {
			if (Visible) {
				InvalidateSuper();
			}
			base.OnVisibilityChanging();
		}

		/// <summary>
		/// Repaints the new area once the view is visible, then re-resolves super-visibility, which
		/// may register or revoke the animation timer.
		/// </summary>
		protected override void OnVisibilityChanged() {
			if (Visible) {
				InvalidateSuper();
			}
			updateSuperVisibility();
			base.OnVisibilityChanged();
		}
		#endregion Visibility
		#region SuperVisibility
		/// <summary>
		/// Last value of IsSuperVisible seen by updateSuperVisibility, used so that it notifies
		/// only on changes.
		/// </summary>
		bool isSuperVisible;

		/// <summary>
		/// Walks the whole subtree, so every descendant's animation timer registration follows the
		/// new visibility.
		/// </summary>
		protected virtual void OnSuperVisibilityChanged() {
			foreach (var view in subviews) {
				view.OnSuperVisibilityChanged();
			}
			updateAnimationTimer();
		}

		/// <summary>
		/// Render mode is re-resolved first, because callers reach this after a parent or host
		/// change.
		/// </summary>
		private void updateSuperVisibility() {
			UpdateRenderModeOverride();

			var newSuperVisibility = IsSuperVisible;
			if (newSuperVisibility == isSuperVisible) {
				return;
			}
			isSuperVisible = newSuperVisibility;
			OnSuperVisibilityChanged();
		}

		/// <summary>
		/// True only when this view and every ancestor are visible and the view is attached to a
		/// host.
		/// </summary>
		public bool IsSuperVisible {
			get {
				if (!Visible) return false;
				if (host == null) return false;
				if (Superview == null) return true;
				return Superview.IsSuperVisible;
			}
		}
		#endregion SuperVisibility
		#region View Tree Traversal

		public IEnumerable<View> AllSubViews(bool includeSelf) {
			if (includeSelf)
				return Enumerable.Repeat(this, 1).Concat(LinqyBits.SelectRecursive(subviews, x => x.subviews));
			return LinqyBits.SelectRecursive(subviews, x => x.subviews);
		}

		public IEnumerable<View> AllSubViewsReverse(bool includeSelf) {
			if (includeSelf)
				return Enumerable.Repeat(this, 1).Concat(LinqyBits.SelectRecursiveReverse(subviews, x => x.subviews));
			return LinqyBits.SelectRecursiveReverse(subviews, x => x.subviews);
		}

		/// <summary>
		/// Without a usable starting view, returns the first focus-taking view, this one included,
		/// ignoring visibility. Otherwise returns the next visible focus-taking view after from.
		/// Returns null when from is last or is not itself such a view; the search does not wrap
		/// around.
		/// </summary>
		public View FindNextFocusable(View from) {
			var fromView = from;
			// IsSuperviewOf excludes this view itself, so passing this restarts the search.
			if (!IsSuperviewOf(fromView))
				fromView = null;
			if (fromView == null) {
				return AllSubViews(true)
					.FirstOrDefault(a => a.TakesFocus);
			}
			return AllSubViews(true)
				.Where(a => a.TakesFocus && a.Visibility == Visibility.Visible)
				.SkipWhile(a => a != fromView)
				.Skip(1)
				.FirstOrDefault();
		}

		/// <summary>
		/// Mirrors FindNextFocusable: the fallback is the last focus-taking view, and the search
		/// runs backwards from from.
		/// </summary>
		public View FindPreviousFocusable(View from) {
			var fromView = from;
			if (!IsSuperviewOf(fromView))
				fromView = null;
			if (fromView == null) {
				return AllSubViews(true)
					.LastOrDefault(a => a.TakesFocus);
			}
			return AllSubViews(true)
				.Where(a => a.TakesFocus && a.Visibility == Visibility.Visible)
				.Reverse()
				.SkipWhile(a => a != fromView)
				.Skip(1)
				.FirstOrDefault();
		}

		/// <summary>
		/// Starts at the superview, never at this view. At the root it returns the containing
		/// window if that is a T, else null.
		/// </summary>
		public T SuperviewOfType<T>() where T : class {
			if (Superview == null) {
				if (ContainingWindow != null) {
					return ContainingWindow as T;
				}
				return null;
			}
			var self = Superview as T;
			if (self != null) {
				return self;
			}
			return Superview.SuperviewOfType<T>();
		}

		/// <summary>
		/// Strict ancestry: a view is not its own superview, and null gives false.
		/// </summary>
		public bool IsSuperviewOf(View v) {
			while (v != null) {
				v = v.Superview;
				if (v == this)
					return true;
			}
			return false;
		}

		public bool IsSuperviewOrSame(View v) {
			return v == this || IsSuperviewOf(v);
		}

		public bool IsSubviewOf(View v) {
			return v.IsSuperviewOf(this);
		}

		public bool IsSubviewOrSame(View v) {
			return v == this || IsSubviewOf(v);
		}
		#endregion
		#region Tooltips
		public virtual TooltipInfo GetTooltipInfo() {
			return TooltipInfo;
		}

		public TooltipInfo TooltipInfo { get; set; }
		#endregion Tooltips
		#region Accessibility
		AutomationPeer automationPeer;
		bool isContent = true;

		/// <summary>
		/// Created lazily, and only for a view that is not hidden, is a group, or is a root. Once
		/// created, the peer is kept even if those flags change.
		/// </summary>
		public AutomationPeer AutomationPeer {
			get {
				if (automationPeer == null) {
					if (!AutomationHidden || AutomationGroup || Superview == null) {
						automationPeer = new AutomationPeer(this);
					}
				}
				return automationPeer;
			}
		}

		public bool AutomationHidden { get; set; }

		public bool AutomationGroup { get; set; }

		public string AutomationId { get; set; }
		public string AccessibilityText { get; set; }

		public virtual bool GetIsContent() {
			return isContent;
		}

		public virtual ControlType GetControlType() {
			return ControlType.Unknown;
		}

		/// <summary>
		/// Prefers AccessibilityText, then AutomationId, else returns null.
		/// </summary>
		public virtual string OnProvideAutomationText() {
			if (AccessibilityText != null) {
				return AccessibilityText;
			}
			if (AutomationId != null) {
				return AutomationId;
			}
			return null;
		}
		public bool IsContent {
			get { return isContent; }
			set { isContent = value; }
		}

		/// <summary>
		/// Only groups and roots report children. They flatten through visible non-group
		/// descendants, and a nested group appears as a single child without its own subtree.
		/// </summary>
		public IEnumerable<View> AutomationChildren {
			get {
				if (!AutomationGroup && Superview != null) {
					return Enumerable.Empty<View>();
				}
				return LinqyBits.SelectRecursive(subviews, EnumerateNonGroupChildren)
					.Where(a => a.AutomationPeer != null && a.Visible);
			}
		}

		public IEnumerable<View> AutomationChildrenReverse {
			get {
				if (!AutomationGroup && Superview != null) {
					return Enumerable.Empty<View>();
				}
				return LinqyBits.SelectRecursiveReverse(subviews, EnumerateNonGroupChildrenReverse)
					.Where(a => a.AutomationPeer != null && a.Visible);
			}
		}

		IEnumerable<View> EnumerateNonGroupChildren(View view) {
			// This parses as (view != this && view.AutomationGroup) || !view.Visible, so the
			// asking view itself is expanded unless it is hidden.
			if (view != this && view.AutomationGroup || !view.Visible) {
				return null;
			}
			return view.subviews;
		}

		IEnumerable<View> EnumerateNonGroupChildrenReverse(View view) {
			if (view != this && view.AutomationGroup || !view.Visible) {
				return null;
			}
			return view.subviews;
		}

		/// <summary>
		/// Returns the nearest ancestor that is a group with a peer, otherwise the root. Returns
		/// null when this view is the root.
		/// </summary>
		public View AutomationSuperview {
			get {
				var view = Superview;
				while (view != null) {
					if (view.AutomationPeer != null && view.AutomationGroup) {
						return view;
					}
					if (view.Superview == null) {
						return view;
					}
					view = view.Superview;
				}
				return null;
			}
		}
		#endregion Accessibility
		#region MetaData

		/// <summary>
		/// Merges into MetaData, creating the dictionary on first use. Dictionary.Add throws on a
		/// key that is already present.
		/// </summary>
		public IDictionary<string, object> LoadMetaData {
			set {
				if (MetaData == null) {
					MetaData = new Dictionary<string, object>();
				}
				foreach (var kv in value) {
					MetaData.Add(kv.Key, kv.Value);
				}
			}
		}

		public Dictionary<string, object> MetaData;

		/// <summary>
		/// Returns default(T) when there is no dictionary or no such key. A stored value of another
		/// type makes the cast throw.
		/// </summary>
		public T GetMetaData<T>(string name) {
			if (MetaData == null) {
				return default(T);
			}
			object value;
			if (!MetaData.TryGetValue(name, out value)) {
				return default(T);
			}
			return (T)value;
		}
		#endregion MetaData

		#region AnimationTimer
		bool wantsAnimationTimer;
		bool registeredForAnimationTimer;

		/// <summary>
		/// The view is registered only while it wants ticks and is super-visible. The registered
		/// flag prevents duplicate Register or Revoke calls.
		/// </summary>
		private void updateAnimationTimer() {
			var shouldBeRegistered = wantsAnimationTimer && IsSuperVisible;
			if (shouldBeRegistered == registeredForAnimationTimer) {
				return;
			}
			registeredForAnimationTimer = shouldBeRegistered;
			if (registeredForAnimationTimer) {
				AnimationTimer.Register(this);
			} else {
				AnimationTimer.Revoke(this);
			}
		}

		public bool WantsAnimationTimer {
			get {
				return wantsAnimationTimer;
			}
			set {
				if (wantsAnimationTimer == value) {
					return;
				}
				wantsAnimationTimer = value;
				updateAnimationTimer();
			}
		}

		protected virtual void OnAnimationTimer() {
		}

		void AnimationTimer.IListener.OnAnimationTimer() {
			OnAnimationTimer();
		}
		#endregion AnimationTimer

		#region IWindowContentObject
		/// <summary>
		/// Lets a view be placed directly as window content, wrapped in a new CompositedHost.
		/// </summary>
		IWindowClient IWindowContentObject.CreateWindowClient() {
			return new CompositedHost(this);
		}

		#endregion
	}
}
