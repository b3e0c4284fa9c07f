using System;

namespace GuiKit
{
	/// <summary>
	/// Runs UI work with the application's exception trapping. An exception must not leave a window
	/// procedure or timer callback, because it would unwind through native frames; with
	/// Application.TrapExceptions set it goes to Application.HandleException instead.
	/// </summary>
	public static class UiDispatcher
	{
		/// <summary>
		/// Runs the action on the UI thread (waiting for it when called from another thread).
		/// </summary>
		public static void Invoke(Action action)
		{
			if (!UIThread.IsCurrent)
			{
				UIThread.Invoke(() => Run(action));
				return;
			}
			Run(action);
		}

		/// <summary>
		/// Runs the action here and now.
		/// </summary>
		public static void Run(Action action)
		{
			if (!Application.TrapExceptions)
			{
				action();
				return;
			}
			try
			{
				action();
			}
			catch (Exception x)
			{
				Application.HandleException(x, true);
			}
		}

		/// <summary>
		/// Queues the action to run on the UI thread later.
		/// </summary>
		public static void BeginInvoke(Action action)
		{
			UIThread.Post(action);
		}
	}
}
