using System;
using System.Collections.Concurrent;
using System.Threading;
using GuiKit.WinInterop;

namespace GuiKit
{
	/// <summary>
	/// The thread that owns the windows, and a queue of work posted to it from any thread. Posting
	/// asks the parking station window for a drain, so the work runs from the message loop.
	/// </summary>
	public static class UIThread
	{
		static readonly ConcurrentQueue<Action> s_queue = new ConcurrentQueue<Action>();
		static Thread s_thread;
		static ParkedWindow.ParkingStationWindow s_station;
		static int s_drainRequested;
		static bool s_done;

		/// <summary>
		/// Binds the queue to the calling thread; later calls do nothing.
		/// </summary>
		internal static void Init()
		{
			if (s_thread != null)
				return;
			s_thread = Thread.CurrentThread;
			s_station = ParkedWindow.GetParkingStation();
		}

		internal static void Shutdown()
		{
			s_done = true;
		}

		public static Thread Thread
		{
			get { return s_thread; }
		}

		public static bool IsCurrent
		{
			get { return s_thread == null || s_thread == Thread.CurrentThread; }
		}

		/// <summary>
		/// Queues the action to run on the UI thread after the current message.
		/// </summary>
		public static void Post(Action action)
		{
			if (action == null)
				return;
			if (s_thread == null)
				Init();
			s_queue.Enqueue(action);
			if (s_done)
				return;
			if (Interlocked.Exchange(ref s_drainRequested, 1) == 0)
				s_station.RequestDrain();
		}

		/// <summary>
		/// Runs the action on the UI thread and waits for it to finish.
		/// </summary>
		public static void Invoke(Action action)
		{
			if (IsCurrent)
			{
				action();
				return;
			}
			using (var done = new ManualResetEventSlim())
			{
				Exception error = null;
				Post(() =>
				{
					try { action(); }
					catch (Exception x) { error = x; }
					finally { done.Set(); }
				});
				done.Wait();
				if (error != null)
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
			}
		}

		/// <summary>
		/// Runs everything queued so far, including work queued by the work itself.
		/// </summary>
		public static void Drain()
		{
			Interlocked.Exchange(ref s_drainRequested, 0);
			Action a;
			while (s_queue.TryDequeue(out a))
				UiDispatcher.Run(a);
		}
	}
}
