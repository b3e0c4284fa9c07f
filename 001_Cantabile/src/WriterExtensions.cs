/*
 * Write-line helpers for web responses and web socket sessions. Strings are sent as they are, and
 * any other value is first turned into text by defaultFormatter. The formatter must be set
 * beforehand, or the call throws InvalidOperationException.
 */
using System;
using System.Threading.Tasks;

static class WriterExtensions
{
	/// <summary>
	/// Shared by all three methods, and not set in this class.
	/// </summary>
	public static Func<object, string> defaultFormatter;

	public static void WriteLine(this WebRequestContext context, object value)
	{
		// A null value is not a string, so it goes to defaultFormatter.
		if (value is string)
		{
			context.WriteText((string)value, StringTable2.Get(-1952126290));
			return;
		}
		if (defaultFormatter == null)
			throw new InvalidOperationException(StringTable2.Get(-1951956450));
		context.WriteText(defaultFormatter(value), StringTable2.Get(-1952126290));
	}

	public static Task WriteLineAsync(this WebRequestContext context, object value)
	{
		if (value is string)
			return context.WriteTextAsync((string)value, StringTable2.Get(-1952126290));
		// The method is not async, so this throw happens at the call itself, before any Task is
		// returned.
		if (defaultFormatter == null)
			throw new InvalidOperationException(StringTable2.Get(-1951956450));
		return context.WriteTextAsync(defaultFormatter(value), StringTable2.Get(-1952126290));
	}

	public static void WriteLine(this WebSocketSession session, object value)
	{
		if (value is string)
		{
			session.Send((string)value);
			return;
		}
		if (defaultFormatter == null)
			throw new InvalidOperationException(StringTable2.Get(-1951956450));
		session.Send(defaultFormatter(value));
	}
}
