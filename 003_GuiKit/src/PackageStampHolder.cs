/*
 * Exposes one fixed UTC timestamp through a writable public static field.
 */
using System;

internal static class PackageStampHolder
{
    public static DateTime PackageStamp = new DateTime(2018, 12, 13, 1, 3, 53, DateTimeKind.Utc);
}
