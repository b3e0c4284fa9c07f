/*
 * Keeps a view's control state flags and repaints the view when the background says a change
 * matters. Each State property reads or toggles one flag through the ControlState setter, which
 * calls OnControlStateChanged only when the value actually changes.
 */
namespace GuiKit.Composited {
	public partial class View {
		#region View State
		ControlState controlState;

		/// <summary>
		/// The background drawable decides from the old and new state whether a repaint is needed.
		/// </summary>
		protected virtual void OnControlStateChanged(ControlState oldState) {
			if (background.DoesNeedRedraw(oldState, ControlState)) {
				Invalidate();
			}
		}

		public virtual ControlState ControlState {
			get { return controlState; }
			set {
				if (controlState != value) {
					var previousState = controlState;
					controlState = value;
					OnControlStateChanged(previousState);
				}
			}
		}

		/// <summary>
		/// Clears the mask bits, then ORs in state across the whole subtree, so bits in state
		/// outside mask are also set. Example: mask Pressed with state 0 clears Pressed everywhere.
		/// </summary>
		public void SetControlStateRecursive(ControlState mask, ControlState state) {
			this.ControlState = (this.ControlState & ~mask) | state;
			foreach (var subView in SubViews) {
				subView.SetControlStateRecursive(mask, state);
			}
		}

		public bool StateSelected {
			get { return (ControlState & ControlState.Selected) != 0; }
			// Each setter clears its own bit and sets it again only when value is true, leaving
			// the other flags untouched.
			set { ControlState = (ControlState & ~ControlState.Selected) | (value ? ControlState.Selected : 0); }
		}

		public bool StateChecked {
			get { return (ControlState & ControlState.Checked) != 0; }
			set { ControlState = (ControlState & ~ControlState.Checked) | (value ? ControlState.Checked : 0); }
		}

		public bool StateLocalFocus {
			get { return (ControlState & ControlState.LocalFocus) != 0; }
			set { ControlState = (ControlState & ~ControlState.LocalFocus) | (value ? ControlState.LocalFocus : 0); }
		}

		public bool StateFocused {
			get { return (ControlState & ControlState.Focused) != 0; }
			set { ControlState = (ControlState & ~ControlState.Focused) | (value ? ControlState.Focused : 0); }
		}

		public bool StateContainsFocus {
			get { return (ControlState & ControlState.ContainsFocus) != 0; }
			set { ControlState = (ControlState & ~ControlState.ContainsFocus) | (value ? ControlState.ContainsFocus : 0); }
		}

		public bool StateContainerFocus {
			get { return (ControlState & ControlState.ContainerFocused) != 0; }
			set { ControlState = (ControlState & ~ControlState.ContainerFocused) | (value ? ControlState.ContainerFocused : 0); }
		}

		public bool StatePressed {
			get { return (ControlState & ControlState.Pressed) != 0; }
			set { ControlState = (ControlState & ~ControlState.Pressed) | (value ? ControlState.Pressed : 0); }
		}

		public bool StateDisabled {
			get { return (ControlState & ControlState.Disabled) != 0; }
			set { ControlState = (ControlState & ~ControlState.Disabled) | (value ? ControlState.Disabled : 0); }
		}

		public bool StateCurrentItem {
			get { return (ControlState & ControlState.CurrentItem) != 0; }
			set { ControlState = (ControlState & ~ControlState.CurrentItem) | (value ? ControlState.CurrentItem : 0); }
		}
		#endregion View State
	}
}
