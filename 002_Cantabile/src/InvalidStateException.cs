/// <summary>
/// An archive writer used out of order, e.g. an entry finished before all its bytes were written.
/// </summary>
internal sealed class InvalidStateException : FlateException
{
	public InvalidStateException(string message)
		: base(message) { }
}
