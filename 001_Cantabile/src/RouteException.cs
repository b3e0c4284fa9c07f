/*
 * Exception that wraps another error with a line-and-column position and an optional context, and
 * builds its message from both plus the inner message.
 */
using System;

internal sealed class RouteException : Exception
{
    public LineColumn Source;
    public string Context;

    /// <summary>
    /// An empty or null context adds nothing to the message; otherwise the context is formatted
    /// into it.
    /// </summary>
    public RouteException(Exception inner, string context, LineColumn position) : base(string.Format(StringTable2.cca(-1951945378), position, string.IsNullOrEmpty(context) ? string.Empty : string.Format(StringTable2.cca(-1951945353), context), inner.Message), inner)
    {
        this.Source = position;
        this.Context = context;
    }
}
