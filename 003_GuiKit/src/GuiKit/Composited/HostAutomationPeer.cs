namespace GuiKit.Composited
{
	using System.Windows.Automation.Provider;

	public partial class CompositedHost
	{
		/// <summary>
		/// Fragment root of a host window; it answers through the host's own root provider.
		/// </summary>
		sealed partial class HostAutomationPeer
		{
			public CompositedHost Host { get; }

			IRawElementProviderFragmentRoot Root
			{
				get { return Host.AutomationPeer; }
			}

			ProviderOptions IRawElementProviderSimple.ProviderOptions
			{
				get { return Root.ProviderOptions; }
			}

			IRawElementProviderSimple IRawElementProviderSimple.HostRawElementProvider
			{
				get { return Root.HostRawElementProvider; }
			}

			object IRawElementProviderSimple.GetPatternProvider(int patternId)
			{
				return Root.GetPatternProvider(patternId);
			}

			object IRawElementProviderSimple.GetPropertyValue(int propertyId)
			{
				return Root.GetPropertyValue(propertyId);
			}

			System.Windows.Rect IRawElementProviderFragment.BoundingRectangle
			{
				get { return Root.BoundingRectangle; }
			}

			IRawElementProviderFragmentRoot IRawElementProviderFragment.FragmentRoot
			{
				get { return this; }
			}

			IRawElementProviderSimple[] IRawElementProviderFragment.GetEmbeddedFragmentRoots()
			{
				return Root.GetEmbeddedFragmentRoots();
			}

			int[] IRawElementProviderFragment.GetRuntimeId()
			{
				return Root.GetRuntimeId();
			}

			IRawElementProviderFragment IRawElementProviderFragment.Navigate(NavigateDirection direction)
			{
				return Root.Navigate(direction);
			}

			void IRawElementProviderFragment.SetFocus()
			{
				Root.SetFocus();
			}

			IRawElementProviderFragment IRawElementProviderFragmentRoot.ElementProviderFromPoint(double x, double y)
			{
				return Root.ElementProviderFromPoint(x, y);
			}

			IRawElementProviderFragment IRawElementProviderFragmentRoot.GetFocus()
			{
				return Root.GetFocus();
			}
		}
	}
}
