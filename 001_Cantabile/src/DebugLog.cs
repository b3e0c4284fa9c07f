/*
 * Exposes a static logging facade over native CoreInterop calls. The level helpers all route
 * through Write, and the format overloads build the text with string.Format first. ApplyFlags
 * passes the flags to the core and, the first time console logging is asked for, sends Console
 * output to the process's standard handle. BeginScope indents the log and returns a disposable
 * that unindents it, so a using block keeps the two paired.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Cantabile.Core;

internal static class DebugLog
{
	/// <summary>
	/// Set once and never reset, so the console redirection happens at most once per process, even
	/// if the flags are later cleared and set again.
	/// </summary>
	private static bool _consoleAttached;

	[DllImport("kernel32.dll", EntryPoint = "GetStdHandle")]
	private static extern IntPtr GetStdHandle(int stdHandle);

	public static void Write(LogLevel level, string message)
	{
		CoreInterop.Interop_WriteLogLineRaw((int)level, message);
	}

	public static void Write(LogLevel level, string format, params object[] args)
	{
		// string.Format throws a FormatException when the format names more placeholders than args
		// supplies.
		CoreInterop.Interop_WriteLogLineRaw((int)level, string.Format(format, args));
	}

	public static void Error(string message)
	{
		Write(LogLevel.Error, message);
	}

	public static void Error(string format, params object[] args)
	{
		Write(LogLevel.Error, format, args);
	}

	public static void Info(string message)
	{
		Write(LogLevel.Info, message);
	}

	public static void Info(string format, params object[] args)
	{
		Write(LogLevel.Info, format, args);
	}

	public static void Warning(string format, params object[] args)
	{
		Write(LogLevel.Warning, format, args);
	}

	public static void ApplyFlags(DebugFlags flags)
	{
		CoreInterop.SetDebugFlags(flags);
		if ((flags & DebugFlags.LogToConsole) != 0 && !_consoleAttached)
		{
			_consoleAttached = true;
			IntPtr handle = GetStdHandle(-11);
			var safeHandle = new SafeFileHandle(handle, true);
			var stream = new FileStream(safeHandle, FileAccess.Write);
			// The parameterless UTF8Encoding writes no byte-order mark. AutoFlush pushes each
			// write to the console at once.
			var writer = new StreamWriter(stream, new UTF8Encoding());
			writer.AutoFlush = true;
			Console.SetOut(writer);
		}
	}

	public static void Trace(string fileName)
	{
		CoreInterop.SetLogFileName(fileName);
	}

	public static void Flush()
	{
		CoreInterop.LogOSVersion();
	}

	public static void Clear()
	{
		CoreInterop.CloseLog();
	}

	public static IDisposable BeginScope()
	{
		CoreInterop.IndentLog();
		return new ScopeDisposer();
	}

	public static void EndScope()
	{
		CoreInterop.UnindentLog();
	}

	private sealed class ScopeDisposer : IDisposable
	{
		/// <summary>
		/// Each Dispose call unindents once, so disposing the same scope twice unindents twice.
		/// </summary>
		public void Dispose()
		{
			DebugLog.EndScope();
		}
	}
}
