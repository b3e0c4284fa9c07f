/*
 * Exposes one fixed UTC date and time as a shared static field.
 */
using System;

internal static class BuildInfo
{
	public static DateTime BuildDate = new DateTime(2018, 11, 8, 23, 28, 45, DateTimeKind.Utc);
}
