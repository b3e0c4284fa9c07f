/*
 * Declares the host's own automation peer, which implements the fragment-root interface. The
 * constructor keeps the CompositedHost, and the child views' peers return it as their
 * FragmentRoot.
 */
using GuiKit.DataTransfer;
namespace GuiKit.Composited
{
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;
	using System.Windows.Automation;
	using System.Windows.Automation.Provider;
	using GuiKit.Generic;
	using GuiKit.WinInterop;
	using Point = System.Windows.Point;

	public partial class CompositedHost : GenericClient, IHostClient, IDropHandler, Win32.IDropTarget
	{
		[ComVisible(true)]
		sealed partial class HostAutomationPeer : IRawElementProviderFragmentRoot
		{
			public HostAutomationPeer(CompositedHost host)
			{
				this.Host = host;
			}
		}
	}
}
