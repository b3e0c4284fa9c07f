/*
 * Wraps the Win32 per-thread and per-window DPI awareness calls behind the library's global
 * DpiMode setting. Almost every entry point first checks SystemMetrics.DpiMode. Only in
 * DpiMode.Window does the code touch awareness contexts; otherwise the scope-returning methods
 * give null and the queries fall back to the global mode or the system scale. A scope is a
 * ThreadDpiScope that switches the calling thread's awareness context when built and puts the
 * prior one back on Dispose. Scopes must therefore be disposed on the same thread and, when
 * nested, innermost first. The static CurrentMode is saved and restored by the window-mode scopes.
 */
using System;
using System.Runtime.InteropServices;
using GuiKit.WinInterop;

namespace GuiKit
{
	[ComVisible(false)]
	public class DpiContext
	{
		/// <summary>
		/// Holds the mode last requested through SetWindowMode, and is shared by every thread.
		/// ForWindowMode(DpiMode) sets it, disposing that scope restores it, and the parameterless
		/// SetWindowMode re-enters whatever mode it holds.
		/// </summary>
		private static DpiMode CurrentMode = DpiMode.Window;

		public static DpiMode Current
		{
			get
			{
				return GetCurrentMode();
			}
		}

		/// <summary>
		/// Returns null when the global mode is not Window. A C# using statement accepts null and
		/// skips the dispose, so callers can wrap code without checking.
		/// </summary>
		public static IDisposable EnterMode(DpiMode mode)
		{
			return ChangeMode(mode);
		}

		public static IDisposable ForWindow(Window window)
		{
			return ForWindowMode(window);
		}

		public static IDisposable SetWindowMode(DpiMode mode)
		{
			return ForWindowMode(mode);
		}

		public static IDisposable SetWindowMode()
		{
			return ForWindowMode();
		}


		public static Action MakeCallback(Action target)
		{
			return MakeCallbackMode(target);
		}

		/// <summary>
		/// In Window mode this reports the calling thread's own awareness, so it changes inside an
		/// EnterMode scope; in any other mode it is the global setting.
		/// </summary>
		static DpiMode GetCurrentMode()
		{
			if (SystemMetrics.DpiMode != DpiMode.Window)
			{
				return SystemMetrics.DpiMode;
			}
			return FromDpiAwarenessContext(Win32.GetThreadDpiAwarenessContext());
		}

		static IDisposable ChangeMode(DpiMode mode)
		{
			if (SystemMetrics.DpiMode != DpiMode.Window)
			{
				return null;
			}
			return new ThreadDpiScope(FromMode(mode));
		}

		static IDisposable ForWindowMode(Window window)
		{
			if (SystemMetrics.DpiMode != DpiMode.Window)
			{
				return null;
			}
			return ForWindow(window.Handle);
		}

		static IDisposable ForWindowMode()
		{
			return ForWindowMode(CurrentMode);
		}

		static IDisposable ForWindowMode(DpiMode mode)
		{
			if (SystemMetrics.DpiMode != DpiMode.Window)
			{
				return null;
			}
			// The previous CurrentMode travels inside the scope so Dispose can put it back. Nested
			// calls unwind correctly only when the innermost scope is disposed first.
			DpiMode dpiMode = CurrentMode;
			CurrentMode = mode;
			return new ThreadDpiScope(FromMode(mode), dpiMode);
		}

		/// <summary>
		/// Captures the awareness context of the thread that wraps the action, not of the thread
		/// that later runs it, and applies it for each call. For example, a callback wrapped inside
		/// a System scope runs system-aware even when invoked from a per-monitor thread. Outside
		/// Window mode the action comes back unwrapped.
		/// </summary>
		static Action MakeCallbackMode(Action a)
		{
			if (SystemMetrics.DpiMode != DpiMode.Window)
			{
				return a;
			}
			IntPtr ctx = Win32.GetThreadDpiAwarenessContext();
			return delegate
			{
				using (new ThreadDpiScope(ctx))
				{
					a();
				}
			};
		}

		public static IDisposable ForWindow(IntPtr hWnd)
		{
			if (SystemMetrics.DpiMode != DpiMode.Window)
			{
				return null;
			}
			return new ThreadDpiScope((Win32.GetWindowDpiAwarenessContext(hWnd)));
		}

		internal static DpiMode GetModeFromHandle(IntPtr Handle)
		{
			if (SystemMetrics.DpiMode != DpiMode.Window)
			{
				return SystemMetrics.DpiMode;
			}
			return FromDpiAwarenessContext(Win32.GetWindowDpiAwarenessContext(Handle));
		}

		internal static DpiMode GetModeFromWindow(Window wnd)
		{
			return GetModeFromHandle(wnd.Handle);
		}

		/// <summary>
		/// Maps a Win32 awareness value back to DpiMode: per-monitor gives Window, system gives
		/// System, and unaware gives Standard. Any other value throws rather than guessing.
		/// </summary>
		static DpiMode FromDpiAwarenessContext(IntPtr context)
		{
			switch (Win32.GetAwarenessFromDpiAwarenessContext(context))
			{
				case Win32.DPI_AWARENESS.PER_MONITOR_AWARE:
					return DpiMode.Window;
				case Win32.DPI_AWARENESS.SYSTEM_AWARE:
					return DpiMode.System;
				case Win32.DPI_AWARENESS.UNAWARE:
					return DpiMode.Standard;
				default:
					throw new InvalidOperationException("Unknown DPI awareness");
			}
		}

		/// <summary>
		/// Maps in the other direction, with Window selecting the per-monitor V2 context. DpiMode
		/// values outside these three throw.
		/// </summary>
		static Win32.DPI_AWARENESS_CONTEXT FromMode(DpiMode mode)
		{
			switch (mode)
			{
				case DpiMode.Window:
					return Win32.DPI_AWARENESS_CONTEXT.PER_MONITOR_AWARE_V2;
				case DpiMode.System:
					return Win32.DPI_AWARENESS_CONTEXT.SYSTEM_AWARE;
				case DpiMode.Standard:
					return Win32.DPI_AWARENESS_CONTEXT.UNAWARE;
				default:
					throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// True only for per-monitor-aware windows. System-aware and unaware windows take the calls
		/// without a DPI argument in the helpers below.
		/// </summary>
		public static bool IsWindowDpiAware(IntPtr hWnd)
		{
			return Win32.GetAwarenessFromDpiAwarenessContext(Win32.GetWindowDpiAwarenessContext(hWnd)) == Win32.DPI_AWARENESS.PER_MONITOR_AWARE;
		}

		/// <summary>
		/// A per-monitor window gets its frame computed for its own DPI by the ForDpi variant, with
		/// no extended style. Any other window uses the classic call.
		/// </summary>
		public static bool AdjustWindowRect(IntPtr hWnd, ref Win32.RECT lpRect, uint dwStyle, bool bMenu)
		{
			if (IsWindowDpiAware(hWnd))
			{
				return Win32.AdjustWindowRectExForDpi(ref lpRect, dwStyle, bMenu, 0u, Win32.GetDpiForWindow(hWnd));
			}
			return Win32.AdjustWindowRect(ref lpRect, dwStyle, bMenu);
		}

		public static int GetSystemMetrics(IntPtr hWnd, int smIndex)
		{
			if (IsWindowDpiAware(hWnd))
			{
				return Win32.GetSystemMetricsForDpi(smIndex, Win32.GetDpiForWindow(hWnd));
			}
			return Win32.GetSystemMetrics(smIndex);
		}

		public static bool AdjustClientRect(IntPtr hWnd, ref Win32.RECT lpRect, uint dwStyle, bool bMenu)
		{
			// Measures the frame by expanding a probe rect, then shrinks lpRect by the same
			// amounts. Example: if the probe grows to (92,69,308,308), then Left gains 8, Top
			// gains 31, and Right and Bottom each lose 8. The result of AdjustWindowRect is
			// ignored, and the method always returns true.
			Win32.RECT rect = new Win32.RECT(100, 100, 300, 300);
			Win32.RECT lpRect2 = rect;
			AdjustWindowRect(hWnd, ref lpRect2, dwStyle, bMenu);
			lpRect.Left -= lpRect2.Left - rect.Left;
			lpRect.Right += rect.Right - lpRect2.Right;
			lpRect.Top -= lpRect2.Top - rect.Top;
			lpRect.Bottom += rect.Bottom - lpRect2.Bottom;
			return true;
		}

		/// <summary>
		/// Example: a window at 144 DPI gives 144 / 96 = 1.5. System mode uses the one system-wide
		/// scale, and any other mode is unscaled.
		/// </summary>
		public static double ScaleForWindow(IntPtr Handle)
		{
			if (SystemMetrics.DpiMode == DpiMode.Window)
			{
				return (double)Win32.GetDpiForWindow(Handle) / 96.0;
			}
			if (SystemMetrics.DpiMode == DpiMode.System)
			{
				return SystemMetrics.SystemScale;
			}
			return 1.0;
		}

		/// <summary>
		/// A DpiMode whose underlying value is zero reports the baseline of 96. Window mode asks
		/// for the window's DPI. Any other mode converts the system scale, e.g. 1.25 × 96 = 120,
		/// rounded to the nearest integer.
		/// </summary>
		internal static int GetDpi(IntPtr Handle)
		{
			if (SystemMetrics.DpiMode == 0)
			{
				return 96;
			}
			if (SystemMetrics.DpiMode == DpiMode.Window)
			{
				return Win32.GetDpiForWindow(Handle);
			}
			return (int)Math.Round(SystemMetrics.SystemScale * 96.0);
		}

		/// <summary>
		/// Walks depth first. Each window that the GetWindow chain reaches from hWnd is handled
		/// recursively before hWnd itself gets the message, so descendants are reached before their
		/// ancestors. SendMessage is synchronous, so the walk ends only after every handler has
		/// returned.
		/// </summary>
		private static void SendMessageRecursive(IntPtr hWnd, uint msg)
		{
			for (IntPtr window = Win32.GetWindow(hWnd, 5u); window != IntPtr.Zero; window = Win32.GetWindow(window, 2u))
			{
				SendMessageRecursive(window, msg);
			}
			Win32.SendMessage(hWnd, msg, IntPtr.Zero, IntPtr.Zero);
		}

		public static void SetParent(IntPtr hWndChild, IntPtr hWndNewParent)
		{
			if (SystemMetrics.DpiMode != DpiMode.Window)
			{
				Win32.SetParent(hWndChild, hWndNewParent);
			}
			else
			{
				// Both DPIs are read before reparenting so the comparison is between the old
				// placement and the new one. When they differ, the first notification runs over
				// the child's whole subtree, then the second; equal DPIs skip both passes.
				int dpiForWindow = Win32.GetDpiForWindow(hWndChild);
				int dpiForWindow2 = Win32.GetDpiForWindow(hWndNewParent);
				Win32.SetParent(hWndChild, hWndNewParent);
				if (dpiForWindow != dpiForWindow2)
				{
					SendMessageRecursive(hWndChild, 738u);
					SendMessageRecursive(hWndChild, 739u);
				}
			}
		}

		/// <summary>
		/// There is one constructor for each way of naming the target context; only the third also
		/// remembers a CurrentMode to restore.
		/// </summary>
		private sealed class ThreadDpiScope : IDisposable
		{
			private DpiMode? previousMode;
			private IntPtr previousContext;

			public ThreadDpiScope(IntPtr context)
			{
				previousContext = Win32.SetThreadDpiAwarenessContext(context);
			}

			public ThreadDpiScope(Win32.DPI_AWARENESS_CONTEXT context)
			{
				previousContext = Win32.SetThreadDpiAwarenessContext(context);
			}

			public ThreadDpiScope(Win32.DPI_AWARENESS_CONTEXT context, DpiMode previousWindowMode)
			{
				previousContext = Win32.SetThreadDpiAwarenessContext(context);
				previousMode = previousWindowMode;
			}

			public void Dispose()
			{
				// A zero previous context, which the Win32 setter returns when it does not accept
				// the context, leaves both the thread context and CurrentMode as they are. A
				// second Dispose reapplies the same saved context.
				if (previousContext != IntPtr.Zero)
				{
					Win32.SetThreadDpiAwarenessContext(previousContext);
					if (previousMode.HasValue)
					{
						CurrentMode = previousMode.Value;
					}
				}
			}
		}
	}
}
