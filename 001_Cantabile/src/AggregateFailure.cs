using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Thrown at the end of a change batch when one or more per-item steps failed; it carries every
/// failing item with its exception, and the first exception as the inner one.
/// </summary>
internal sealed class AggregateFailure : Exception
{
    public AggregateFailure(List<AsyncOutcome> failures)
        : base(string.Join(Environment.NewLine, failures.Select(f => f.Result + ": " + f.Error.Message)), failures.Count > 0 ? failures[0].Error : null)
    {
        Failures = failures;
    }

    public List<AsyncOutcome> Failures { get; }

    public override string ToString()
    {
        return string.Join(Environment.NewLine, Failures.Select(f => f.Result + ": " + f.Error));
    }
}
