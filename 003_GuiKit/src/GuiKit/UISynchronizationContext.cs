using System;
using System.Threading;

namespace GuiKit
{
	/// <summary>
	/// A synchronization context that posts continuations to the UI thread's queue, so awaits on
	/// the UI thread resume there.
	/// </summary>
	public sealed class UISynchronizationContext : SynchronizationContext
	{
		/// <summary>
		/// Binds the UI thread and installs the context on it.
		/// </summary>
		public static void Init()
		{
			UIThread.Init();
			if (!(SynchronizationContext.Current is UISynchronizationContext))
				SynchronizationContext.SetSynchronizationContext(new UISynchronizationContext());
		}

		/// <summary>
		/// Stops requesting drains; work posted after this stays queued.
		/// </summary>
		public static void Done()
		{
			UIThread.Shutdown();
		}

		public override void Post(SendOrPostCallback d, object state)
		{
			UIThread.Post(() => d(state));
		}

		public override void Send(SendOrPostCallback d, object state)
		{
			UIThread.Invoke(() => d(state));
		}

		public override SynchronizationContext CreateCopy()
		{
			return this;
		}
	}
}
