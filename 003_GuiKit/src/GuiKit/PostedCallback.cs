using System;

namespace GuiKit
{
	/// <summary>
	/// Defers work until the current message has been handled.
	/// </summary>
	public static class PostedCallback
	{
		public static void Invoke(Action action)
		{
			UIThread.Post(action);
		}
	}
}
