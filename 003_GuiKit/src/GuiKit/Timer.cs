using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace GuiKit
{
	/// <summary>
	/// A repeating timer on the UI thread, driven by a Win32 thread timer (WM_TIMER). The callback
	/// runs from the message loop every Period seconds until Stop or Dispose.
	/// </summary>
	public class Timer : IDisposable
	{
		delegate void TimerProc(IntPtr hWnd, uint msg, UIntPtr idEvent, uint time);

		[DllImport("user32.dll")]
		static extern UIntPtr SetTimer(IntPtr hWnd, UIntPtr nIDEvent, uint uElapse, TimerProc lpTimerFunc);

		[DllImport("user32.dll")]
		static extern bool KillTimer(IntPtr hWnd, UIntPtr uIDEvent);

		// Kept in a static field so the native side never calls a collected delegate.
		static readonly TimerProc s_proc = OnTimerProc;
		// Thread timer ids are numbered per thread (each thread's first timer gets the same id), so
		// each thread keeps its own map.
		[ThreadStatic] static Dictionary<UIntPtr, Timer> t_running;
		static Dictionary<UIntPtr, Timer> s_running => t_running ??= new Dictionary<UIntPtr, Timer>();
		static readonly Stopwatch s_clock = Stopwatch.StartNew();

		Action<Timer> callback;
		double period;
		UIntPtr id;

		public Timer(double period, Action<Timer> callback)
		{
			this.period = period;
			this.callback = callback;
		}

		/// <summary>
		/// Runs the action once after the delay. The returned timer can be disposed to cancel it.
		/// </summary>
		public static Timer OneShot(double delay, Action action)
		{
			var t = new Timer(delay, timer =>
			{
				timer.Stop();
				action();
			});
			t.Start();
			return t;
		}

		/// <summary>
		/// Milliseconds since the system started; wraps around after about 49 days.
		/// </summary>
		public static uint TickCount
		{
			get { return (uint)Environment.TickCount; }
		}

		/// <summary>
		/// Seconds on a monotonic high-resolution clock.
		/// </summary>
		public static double TickSeconds
		{
			get { return s_clock.Elapsed.TotalSeconds; }
		}

		public static double TimeStamp
		{
			get { return TickSeconds; }
		}

		/// <summary>
		/// Seconds between callbacks. Changing it on a running timer restarts the interval.
		/// </summary>
		public double Period
		{
			get { return period; }
			set
			{
				period = value;
				if (IsRunning)
					Start();
			}
		}

		public bool IsRunning
		{
			get { return id != UIntPtr.Zero; }
		}

		public void Start()
		{
			// A running timer is replaced under the same id, which restarts its interval.
			uint ms = (uint)Math.Max(1, Math.Round(period * 1000));
			var newId = SetTimer(IntPtr.Zero, id, ms, s_proc);
			if (newId == UIntPtr.Zero)
				return;
			if (id != UIntPtr.Zero && id != newId)
				Stop();
			id = newId;
			s_running[id] = this;
		}

		public void Stop()
		{
			if (id == UIntPtr.Zero)
				return;
			KillTimer(IntPtr.Zero, id);
			s_running.Remove(id);
			id = UIntPtr.Zero;
		}

		public void Dispose()
		{
			Stop();
			callback = null;
		}

		static void OnTimerProc(IntPtr hWnd, uint msg, UIntPtr idEvent, uint time)
		{
			Timer t;
			if (!s_running.TryGetValue(idEvent, out t))
			{
				KillTimer(IntPtr.Zero, idEvent);
				return;
			}
			var cb = t.callback;
			if (cb != null)
				UiDispatcher.Run(() => cb(t));
		}
	}
}
