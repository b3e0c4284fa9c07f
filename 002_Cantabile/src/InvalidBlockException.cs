/*
 * Defines an exception for corrupt block data whose message comes from a resource format string,
 * filled either with free-text detail or with context, expected, actual and offset values.
 */
using System;

internal sealed class InvalidBlockException : CorruptDataException
{
    public InvalidBlockException(string detail)
        : base(string.Format(ResourceStrings.byg(-1339211862), (object)detail))
    {
    }

    /// <summary>
    /// Converts the numbers to strings and forwards to the string overload.
    /// </summary>
    public InvalidBlockException(string context, long expected, long actual, long offset = 0L)
        : this(context, expected.ToString(), actual.ToString(), offset.ToString())
    {
    }

    /// <summary>
    /// The format receives context, expected, offset, actual: not the parameter order.
    /// </summary>
    public InvalidBlockException(string context, string expected, string actual, string offset = "0")
        : base(string.Format(ResourceStrings.byg(-1339211837), (object)context, (object)expected, (object)offset, (object)actual))
    {
    }

    
    private InvalidBlockException()
    {
    }

    
    private InvalidBlockException(string message, System.Exception innerException)
        : base(message, innerException)
    {
    }
}
