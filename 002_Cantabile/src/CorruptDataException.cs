using System;

/// <summary>
/// Compressed or archived data that does not follow its format.
/// </summary>
internal class CorruptDataException : FlateException
{
	public CorruptDataException() { }

	public CorruptDataException(string message)
		: base(message) { }

	public CorruptDataException(string message, Exception inner)
		: base(message, inner) { }
}
