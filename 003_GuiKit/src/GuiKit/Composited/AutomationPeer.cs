/*
 * Exposes a View to UI Automation as one fragment of the tree rooted at the host's peer.
 * Properties, bounds and runtime id are read from the owner when asked. Navigation walks
 * AutomationChildren, AutomationChildrenReverse and AutomationSuperview. A single object
 * implements the value, toggle and invoke interfaces, and GetPatternProvider decides which of them
 * apply to the owner's concrete type.
 */
namespace GuiKit.Composited
{
	using System;
	using System.Linq;
	using System.Windows;
	using System.Windows.Automation.Provider;
	using GuiKit.Forms;
	using InvokePatternIdentifiers = System.Windows.Automation.InvokePatternIdentifiers;
	using TogglePatternIdentifiers = System.Windows.Automation.TogglePatternIdentifiers;
	using ToggleState = System.Windows.Automation.ToggleState;
	using ValuePatternIdentifiers = System.Windows.Automation.ValuePatternIdentifiers;

	[System.Runtime.InteropServices.ComVisible(true)]
	public class AutomationPeer : IRawElementProviderFragment, IRawElementProviderSimple, IValueProvider, IToggleProvider, IInvokeProvider
	{
		public AutomationPeer(View view)
		{
			this.Owner = view;
		}

		public View Owner { get; set; }


		IRawElementProviderSimple IRawElementProviderSimple.HostRawElementProvider
		{
			get
			{
				// Whenever the owner has a host, its host provider is the host's peer; with no
				// host there is none.
				if (Owner.Host != null)
					return ((CompositedHost)Owner.Host).AutomationPeer;
				return null;
			}
		}

		ProviderOptions IRawElementProviderSimple.ProviderOptions
		{
			get { return ProviderOptions.ServerSideProvider | ProviderOptions.UseComThreading; }
		}

		/// <summary>
		/// Returns this object only when the owner can back the requested pattern: value for an
		/// editable TextBase, toggle for a CheckBox, invoke for a Button. Every other case gives
		/// null, so clients see no such pattern.
		/// </summary>
		object IRawElementProviderSimple.GetPatternProvider(int id)
		{
			if (id == ValuePatternIdentifiers.Pattern.Id)
			{
				var txt = (object)Owner as TextBase;
				if (txt != null && txt.IsEditable)
					return this;
			}

			if (id == TogglePatternIdentifiers.Pattern.Id)
			{
				var chk = (object)Owner as CheckBox;
				if (chk != null)
					return this;
			}

			if (id == InvokePatternIdentifiers.Pattern.Id)
			{
				var btn = Owner as Button;
				if (btn != null)
					return this;
			}

			return null;
		}

		object IRawElementProviderSimple.GetPropertyValue(int propertyId)
		{
			var prop = (AutomationProperty)propertyId;

			switch (prop)
			{
				case AutomationProperty.FrameworkId: return "C#/XAML";
				case AutomationProperty.ProcessId: return System.Diagnostics.Process.GetCurrentProcess().Id;
				case AutomationProperty.AutomationId: return Owner.AutomationId;
				case AutomationProperty.ClassName: return Owner.GetType().FullName;
				case AutomationProperty.AcceleratorKey: return string.Empty;
				case AutomationProperty.AccessKey: return string.Empty;
				// Views with ControlType.None leave the switch and fall through to null, which
				// matches IsControlElement being false for them.
				case AutomationProperty.ControlType:
					var ct = Owner.GetControlType();
					if (ct != ControlType.None)
						return (int)ct;
					break;

				case AutomationProperty.HelpText:
					var tt = Owner.GetTooltipInfo();
					// Newlines in the tooltip description become spaces, so "Save\nCtrl+S" is
					// reported as "Save Ctrl+S"; a view without tooltip info has no help text.
					return tt != null ? tt.Description.Replace('\n', ' ') : null;

				case AutomationProperty.IsContentElement: return Owner.GetIsContent();
				case AutomationProperty.IsControlElement: return Owner.GetControlType() != ControlType.None;
				case AutomationProperty.IsEnabled: return (!Owner.StateDisabled);
				case AutomationProperty.IsKeyboardFocusable: return Owner.CanTakeFocus;
				case AutomationProperty.IsOffscreen: return false;
				case AutomationProperty.HasKeyboardFocus: return (Owner.FocusPresence == Presence.Present);

				case AutomationProperty.Name: return Owner.OnProvideAutomationText();
			}

			return null;
		}

		Rect IRawElementProviderFragment.BoundingRectangle
		{
			get
			{
				// Converts the owner's bounds to screen coordinates, then multiplies by
				// SystemScale before building the Rect.
				var box = Owner.ToScreen(Owner.Bounds) * SystemMetrics.SystemScale;
				return new Rect(box.Left, box.Top, box.Width, box.Height);
			}
		}

		IRawElementProviderFragmentRoot IRawElementProviderFragment.FragmentRoot
		{
			get
			{
				if (Owner.Host == null)
					return null;
				return ((CompositedHost)Owner.Host).AutomationPeer;
			}
		}

		IRawElementProviderSimple[] IRawElementProviderFragment.GetEmbeddedFragmentRoots()
		{
			return null;
		}

		int[] IRawElementProviderFragment.GetRuntimeId()
		{
			// Pairs a constant with the owner's AutomationRuntimeId, so the id stays unique only
			// while each view's AutomationRuntimeId is.
			return new int[] { 3, Owner.AutomationRuntimeId };
		}

		IRawElementProviderFragment IRawElementProviderFragment.Navigate(NavigateDirection direction)
		{
			View view = null;
			switch (direction)
			{
				case NavigateDirection.FirstChild:
					view = Owner.AutomationChildren.FirstOrDefault(x => true);
					break;

				case NavigateDirection.LastChild:
					view = Owner.AutomationChildrenReverse.FirstOrDefault(x => true);
					break;

				case NavigateDirection.NextSibling:
					var n_parent = Owner.AutomationSuperview;
					if (n_parent != null)
					{
						// Counts the children ahead of the owner, then takes the one after it. If
						// the owner is absent, idx equals the child count, Skip yields nothing and
						// the result is null.
						var idx = n_parent.AutomationChildren.TakeWhile(x => x != Owner).Count();
						view = n_parent.AutomationChildren.Skip(idx + 1).FirstOrDefault(x => true);
					}
					break;

				case NavigateDirection.PreviousSibling:
					var o_parent = Owner.AutomationSuperview;
					if (o_parent != null)
					{
						// The same search over the reversed child order, so the element after the
						// owner there is its previous sibling.
						var idx = o_parent.AutomationChildrenReverse.TakeWhile(x => x != Owner).Count();
						view = o_parent.AutomationChildrenReverse.Skip(idx + 1).FirstOrDefault(x => true);
					}
					break;

				case NavigateDirection.Parent:
					view = Owner.AutomationSuperview;
					// A view with no AutomationSuperview reports the host's fragment root as its
					// parent, so top-level views still link back into the tree.
					return (view != null) ? view.AutomationPeer : ((IRawElementProviderFragment)this).FragmentRoot;
			}

			return (view != null) ? view.AutomationPeer : null;
		}

		void IRawElementProviderFragment.SetFocus()
		{
			if (Owner.CanTakeFocus)
				Owner.TakeFocus();
		}

		bool IValueProvider.IsReadOnly
		{
			get
			{
				var view = (object)Owner as TextBase;
				// Anything that is not a TextBase counts as read-only.
				return view == null || view.IsReadOnly;
			}
		}

		void IValueProvider.SetValue(string value)
		{
			var view = (object)Owner as TextBase;
			// Writes to a read-only or non-text owner are ignored without error.
			if (view != null && !view.IsReadOnly)
				view.Text = value;
		}

		String IValueProvider.Value
		{
			get
			{
				var view = (object)Owner as TextBase;
				if (view != null)
					return view.Text;
				return null;
			}
		}

		void IToggleProvider.Toggle()
		{
			var view = (object)Owner as CheckBox;
			if (view != null) view.Toggle();
		}

		ToggleState IToggleProvider.ToggleState
		{
			get
			{
				var view = (object)Owner as CheckBox;
				if (view != null)
				{
					var st = view.IsChecked;
					// A null IsChecked maps to Indeterminate, false to Off and true to On. A
					// non-checkbox owner reports Off.
					if (!st.HasValue)
						return ToggleState.Indeterminate;
					return (st.Value == false) ? ToggleState.Off : ToggleState.On;
				}
				return ToggleState.Off;
			}
		}

		void IInvokeProvider.Invoke()
		{
			var view = Owner as Button;
			if (view != null)
				((IRefreshable)view).PerformClick();
		}
	}
}
