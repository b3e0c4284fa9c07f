/*
 * Keeps one process-wide set of long ids, with duplicates stored once.
 */
using System.Collections.Generic;

internal static partial class IdRegistry
{
    /// <summary>
    /// Starts as null, so assign a set before calling Add or Contains.
    /// </summary>
    public static HashSet<long> Ids;
}
