/*
 * Holds either a result object or an exception from one operation.
 */
using System;

internal sealed class AsyncOutcome
{
    public object Result;
    public Exception Error;
}
