/*
 * Routes key events. Ancestors may consume a key in a preview pass; otherwise the view handles it
 * and by default bubbles it up through OnSubViewKeyEvent. EnsureVisible scrolls the nearest scroll
 * view so that this view is shown.
 */
using SkiaSharp;

namespace GuiKit.Composited {
	public partial class View {
		#region Event Handling

		/// <summary>
		/// A disabled view skips its own handler and passes the key straight to the superview's
		/// OnSubViewKeyEvent.
		/// </summary>
		public virtual void DispatchKeyEvent(Key key) {
			if (Superview != null) {
				if (Superview.OnPreviewKeyEvent(this, key)) {
					return;
				}
			}
			if (StateDisabled) {
				if (Superview != null) {
					Superview.OnSubViewKeyEvent(this, key);
				}
			} else {
				OnKeyEvent(key);
			}
		}

		protected virtual bool OnPreviewKeyEvent(View subview, Key key) {
			if (Superview != null) {
				if (Superview.OnPreviewKeyEvent(subview, key)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Bypasses both the preview pass and the disabled check.
		/// </summary>
		public void DoKeyEvent(Key key) {
			OnKeyEvent(key);
		}

		protected virtual void OnKeyEvent(Key key) {
			if (Superview != null) {
				Superview.OnSubViewKeyEvent(this, key);
			}
		}

		/// <summary>
		/// Passes this view upward rather than the original subview, so each ancestor sees its
		/// direct child.
		/// </summary>
		protected virtual void OnSubViewKeyEvent(View subview, Key key) {
			if (Superview != null) {
				Superview.OnSubViewKeyEvent(this, key);
			}
		}

		#region EnsureVisible

		public void EnsureVisible() {
			var scrollView = this.SuperviewOfType<ScrollView>();
			if (scrollView != null) {
				scrollView.EnsureVisible(ConvertCoordsTo(scrollView.ContentView, Bounds));
			}
		}
		#endregion EnsureVisible
		#endregion
	}
}
