using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using GuiKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// GuiKit binds its UI thread to the first thread that touches it; every window test runs its body
/// on that one STA thread.
/// </summary>
static class Ui
{
	static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

	static Ui()
	{
		// The queue is captured as a local: the thread must not wait for this constructor to finish.
		var work = Work;
		var thread = new Thread(() =>
		{
			var _ = Application.Name;
			foreach (var a in work.GetConsumingEnumerable())
				a();
		}) { IsBackground = true, Name = "GuiKit UI" };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
	}

	public static void Run(Action action)
	{
		Exception error = null;
		using (var done = new ManualResetEventSlim())
		{
			Work.Add(() =>
			{
				try { action(); }
				catch (Exception x) { error = x; }
				finally { done.Set(); }
			});
			done.Wait();
		}
		if (error != null)
			ExceptionDispatchInfo.Capture(error).Throw();
	}

	/// <summary>
	/// Pumps messages through the application until done() is true; false on timeout.
	/// </summary>
	public static bool Pump(Func<bool> done, double seconds = 5)
	{
		var clock = Stopwatch.StartNew();
		while (!done())
		{
			if (clock.Elapsed.TotalSeconds > seconds)
				return false;
			Application.ContinueModalSession();
			Thread.Sleep(2);
		}
		return true;
	}

	public static void PumpFor(double seconds)
	{
		var clock = Stopwatch.StartNew();
		Pump(() => clock.Elapsed.TotalSeconds >= seconds, seconds + 1);
	}
}
