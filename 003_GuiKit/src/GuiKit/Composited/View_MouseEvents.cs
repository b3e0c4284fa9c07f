/*
 * Finds the view under a pointer and routes pointer, wheel and context menu events. Hit testing
 * descends from a view through its subviews from the end of the z-order list, converting the point
 * into local coordinates. Dispatch gives ancestors a preview pass, sends the event to the view
 * unless it is disabled, then bubbles it up through OnSubViewPointerEvent. Pointer capture and
 * tracking are delegated to the host.
 */
using System;
using System.Linq;

namespace GuiKit.Composited {
	public partial class View {
		#region Event Handling
		Presence mousePresence = Presence.Absent;

		public bool Interactive { get; set; }

		/// <summary>
		/// Returns the view hit at the specified point in local coordinates, or null.
		/// </summary>
		public virtual View HitTestLocalCoords(PointerKind pk, Vector point, bool excludeDisabled) {
			if (Visibility != Visibility.Visible) { return null; }
			if (excludeDisabled && StateDisabled) { return null; }

			// The first child hit wins. The view itself is returned only after every child misses,
			// and only if it is Interactive, so a non-interactive parent still lets its children
			// be hit.
			for (int i = SubViewsByZOrder.Count - 1; i >= 0; --i) {
				var childView = SubViewsByZOrder[i];
				var child = childView.HitTest(pk, point, excludeDisabled);
				if (child != null) {
					return child;
				}
			}

			if (!Interactive) {
				return null;
			}
			return this;
		}

		/// <summary>
		/// point is given in the superview's coordinates.
		/// </summary>
		public virtual View HitTest(PointerKind pointerKind, Vector point, bool excludeDisabled) {
			if (Visibility != Visibility.Visible) { return null; }

			var frame = PixelAlignedFrame;
			if (!frame.Contains(point)) { return null; }

			// Example: aligned frame at (10,10), ContentScale 2 and no offset turn (30,20) into
			// (10,5).
			var local = (point - frame.TopLeft) / ContentScale - TotalContentOffset;

			return HitTestLocalCoords(pointerKind, local, excludeDisabled);
		}

		public Presence MousePresence { get { return mousePresence; } }

		internal void SetMousePresence(Presence value) {
			if (mousePresence == value) return;
			mousePresence = value;
			OnMousePresenceChanged();
		}

		public virtual void OnMousePresenceChanged() {
		}

		/// <summary>
		/// Suppression set on any ancestor also applies to this view.
		/// </summary>
		public virtual bool ShouldSuppressLongTapEvents() {
			if (SuppressLongTapEvents) {
				return true;
			}
			if (Superview == null) {
				return false;
			}
			return Superview.ShouldSuppressLongTapEvents();
		}

		/// <summary>
		/// The point is converted at each hop, so every ancestor receives it in its own
		/// coordinates.
		/// </summary>
		public virtual void OnWheel(Vector pt, Vector delta) {
			if (Superview != null) {
				Superview.OnWheel(ConvertCoordsTo(Superview, pt), delta);
			}
		}

		/// <summary>
		/// LastClickedView is updated on down and cleared on up whether or not a preview handler
		/// consumed the event.
		/// </summary>
		public virtual void DispatchPointerEvent(PointerEvent e, int pointerId, Vector pt) {
			if (e == PointerEvent.PrimaryDown || e == PointerEvent.AltDown) {
				LastClickedView = this;
			}
			if (!OnPreviewPointerEvent(this, e, pointerId, pt)) {
				if (StateDisabled) {
					if (Superview != null) {
						Superview.OnSubViewPointerEvent(this, e, pointerId, pt);
					}
				} else {
					OnPointerEvent(e, pointerId, pt);
				}
			}
			if (e == PointerEvent.PrimaryUp || e == PointerEvent.AltUp) {
				LastClickedView = null;
			}
		}

		/// <summary>
		/// By default this defers to the superview, so the first ancestor that overrides it
		/// decides.
		/// </summary>
		protected virtual bool OnPreviewPointerEvent(View originalView, PointerEvent e, int pointerId, Vector pt) {
			if (Superview != null && Superview.OnPreviewPointerEvent(originalView, e, pointerId, pt)) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Bypasses both the preview pass and the disabled check.
		/// </summary>
		public void DoPointerEvent(PointerEvent e, int pointerId, Vector pt) {
			OnPointerEvent(e, pointerId, pt);
		}

		/// <summary>
		/// A long tap from a non-mouse pointer also opens a context menu before the normal
		/// bubbling.
		/// </summary>
		protected virtual void OnPointerEvent(PointerEvent e, int pointerId, Vector pt) {
			if (GetPointerKind(pointerId) != PointerKind.Mouse && e == PointerEvent.LongTap) {
				OnContextMenu(GetPointerKind(pointerId), this, pt);
			}
			OnSubViewPointerEvent(this, e, pointerId, pt);
		}

		/// <summary>
		/// The originating subview and pt are forwarded unchanged, so ancestors receive the point
		/// in the originating view's coordinates.
		/// </summary>
		protected virtual void OnSubViewPointerEvent(View subview, PointerEvent e, int pointerId, Vector pt) {
			if (Superview != null) {
				Superview.OnSubViewPointerEvent(subview, e, pointerId, pt);
			}
		}

		/// <summary>
		/// Capture, release, tracking and cancel calls are ignored, or return false, while there is
		/// no host.
		/// </summary>
		public void CapturePointer(int pointerId) {
			if (host != null) {
				host.CapturePointer(pointerId, this);
			}
		}

		public void ReleasePointer(int pointerId) {
			if (host != null) {
				host.ReleasePointer(pointerId, this);
			}
		}

		public bool TrackPointer(int pointerId) {
			if (host == null) {
				return false;
			}
			return host.TrackPointer(pointerId, this);
		}

		public void CancelPointer(int pointerId) {
			if (host != null) {
				host.CancelPointer(pointerId);
			}
		}

		public bool IsPointerCaptured(int pointerId) {
			if (host == null) {
				return false;
			}
			return host.IsPointerCaptured(pointerId, this);
		}

		#region Event Forwarding
		public static PointerKind GetPointerKind(int pointerId) {
			return PointerId.GetPointerKind(pointerId);
		}
		#endregion
		#region ContextMenu

		/// <summary>
		/// Bubbles up to the root, converting pt into each superview's coordinates. A null point
		/// stays null.
		/// </summary>
		public virtual void OnContextMenu(PointerKind pointerKind, View subView, Vector? pt) {
			if (superview != null) {
				if (pt.HasValue) {
					superview.OnContextMenu(pointerKind, subView, ConvertCoordsTo(Superview, pt.Value));
					return;
				}
				superview.OnContextMenu(pointerKind, subView, null);
			}
		}
		#endregion
		#region TrackPopupMenu
		/// <summary>
		/// Does nothing while the view is detached.
		/// </summary>
		public void TrackPopupMenu(Menu menu, Vector pt, PointerKind pointerKind) {
			if (host == null) { return; }

			menu.TrackPopup(host.ContainingWindow, ToHost(pt), null, pointerKind);
		}

		/// <summary>
		/// A zero-size rectangle placed inside the bounds by gravity gives the anchor point, and
		/// the whole bounds are passed along in host coordinates.
		/// </summary>
		public void TrackPopupMenu(Menu menu, Gravity position, PointerKind pointerKind) {
			if (host == null) { return; }
			var local = Bounds;

			var zeroArea = local.ApplyGravity(new Size(0, 0), position);
			menu.TrackPopup(host.ContainingWindow, ToHost(zeroArea.TopLeft), ToHost(Bounds), pointerKind);
		}
		#endregion TrackPopupMenu
		#endregion Event Handling
	}
}
