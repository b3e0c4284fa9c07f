using System;

/// <summary>
/// Base of the exceptions raised by the compression and archive classes.
/// </summary>
internal class FlateException : Exception
{
	public FlateException() { }

	public FlateException(string message)
		: base(message) { }

	public FlateException(string message, Exception inner)
		: base(message, inner) { }
}
