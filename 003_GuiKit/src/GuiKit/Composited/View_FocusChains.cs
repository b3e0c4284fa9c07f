/*
 * Moves keyboard focus down or up the tree. TakeFocus searches this view's subtree for the first
 * enabled, visible view that takes focus and asks the host to focus it. YieldFocus hands focus to
 * the nearest focus-taking ancestor.
 */
namespace GuiKit.Composited {
	public partial class View {
		#region Focus Chains

		/// <summary>
		/// Excludes this view itself, and is null when no ancestor takes focus.
		/// </summary>
		public View FocusableSuperview {
			get {
				View v = Superview;
				while (v != null && !v.TakesFocus) {
					v = v.Superview;
				}
				return v;
			}
		}

		public View YieldFocus() {
			try {
				// While this is set, this view's FindViewToTakeFocus returns null, so the ancestor
				// cannot resolve focus back to it. The finally block resets it even if TakeFocus
				// throws. The ancestor is returned even when its TakeFocus fails.
				View.ShiftFocusFrom = this;
				var focusable = FocusableSuperview;
				if (focusable != null) {
					focusable.TakeFocus();
				}
				return focusable;
			} finally {
				View.ShiftFocusFrom = null;
			}
		}

		/// <summary>
		/// See that this view or a subview gets keyboard and text input focus 
		/// </summary>
		/// <returns>Returns false if focus failed to change.</returns>
		public virtual bool TakeFocus() {
			if (host == null || !IsSuperVisible) {
				return false;
			}
			var takeFocus = FindViewToTakeFocus();
			if (takeFocus == this) {
				host.SetFocus(this);
				return true;
			} else {
				// Delegating to the found view re-runs that view's own host and visibility checks.
				return takeFocus != null && takeFocus.TakeFocus();
			}
		}

		public virtual bool CanTakeFocus {
			get { return FindViewToTakeFocus() != null; }
		}

		/// <summary>
		/// Searches depth-first in subviews order. A view that takes focus wins over its
		/// descendants, and a disabled or hidden view hides its whole subtree.
		/// </summary>
		protected virtual View FindViewToTakeFocus() {
			if (View.ShiftFocusFrom == this) {
				return null;
			}
			if (!Visible || StateDisabled) {
				return null;
			}
			if (TakesFocus) {
				return this;
			}
			for (int i = 0; i < subviews.Count; i++) {
				var view = subviews[i].FindViewToTakeFocus();
				if (view != null) {
					return view;
				}
			}
			return null;
		}
		#endregion
	}
}
