/*
 * Tracks where keyboard focus sits relative to this view and mirrors it into control state bits.
 * Focus presence is set on views from outside, while OnChildFocus walks up from a newly focused
 * view so that each local focus container moves its LocalFocus bit to it.
 */
namespace GuiKit.Composited {
	public partial class View {
		#region View Focus
		#region Focus State
		/// <summary>
		/// If you want to change whether this has keyboard focus,
		/// then call TakeFocus() or YieldFocus() instead.
		/// TakesFocus can be set directly.
		/// </summary>
		public bool TakesFocus { get { return takesFocus; } set { takesFocus = value; } }

		public bool HasFocus {
			get { return focusPresence == Presence.Present; }
		}

		public bool ContainsFocus {
			get { return focusPresence != Presence.Absent; }
		}

		/// <summary>
		/// The host's current focus, which may be anywhere in the tree, not only under this view.
		/// </summary>
		public View FocusedView {
			get {
				if (host != null) {
					return host.GetFocus();
				}
				return null;
			}
		}
		public View LastFocusedView {
			get {
				if (host != null) {
					return host.GetLastFocus();
				}
				return null;
			}
		}

		public Presence FocusPresence {
			get { return focusPresence; }
			set {
				if (focusPresence == value) return;
				focusPresence = value;
				OnFocusPresenceChanged();
				StateFocused = focusPresence == Presence.Present;
			}
		}

		/// <summary>
		/// Rewrites both focus bits from presence: Present sets Focused and clears ContainsFocus,
		/// PresentInSubview does the reverse, and Absent clears both. Other bits are kept.
		/// </summary>
		public virtual void OnFocusPresenceChanged() {
			ControlState = (ControlState & ~(ControlState.Focused | ControlState.ContainsFocus)) |
				(FocusPresence == Presence.Present ? ControlState.Focused : 0) |
				(FocusPresence == Presence.PresentInSubview ? ControlState.ContainsFocus : 0);
		}

		/// <summary>
		/// Starts the OnChildFocus walk only when this view itself has focus.
		/// </summary>
		internal void NotifyFocusToSuperview() {
			if (HasFocus) {
				if (Superview != null) {
					Superview.OnChildFocus(this);
				}
			}
		}

		/// <summary>
		/// Every ancestor up to the root sees the same focused view, so nested local focus
		/// containers each track it.
		/// </summary>
		public virtual void OnChildFocus(View view) {
			if (IsLocalFocusContainer) {
				if (focusedView != view) {
					if (focusedView != null) {
						focusedView.StateLocalFocus = false;
					}
					focusedView = view;
					if (focusedView != null) {
						focusedView.StateLocalFocus = true;
					}
				}
			}
			if (Superview != null) {
				Superview.OnChildFocus(view);
			}
		}
		#endregion Focus State
		#region Local Focus
		public bool IsLocalFocusContainer {
			get {
				return isFocusContainer;
			}
			// Turning this on adopts the host's focused view if it lies inside this view. Turning
			// it off clears the bit on the remembered view.
			set {
				isFocusContainer = value;
				if (isFocusContainer) {
					if (FocusedView != null && FocusedView.IsSubviewOf(this)) {
						focusedView = FocusedView;
						FocusedView.StateLocalFocus = true;
					}
				} else {
					ClearLocalFocus();
				}
			}
		}
		/// <summary>
		/// The nearest local focus container, this view included.
		/// </summary>
		public View LocalFocusContainer {
			get {
				if (IsLocalFocusContainer) {
					return this;
				} else if (Superview != null) {
					return Superview.LocalFocusContainer;
				} else {
					return null;
				}
			}
		}
		public void ClearLocalFocus() {
			if (focusedView != null) {
				focusedView.StateLocalFocus = false;
				focusedView = null;
			}
		}
		#endregion Local Focus
		#endregion View Focus
	}
}
