/*
 * Holds a fixed UTC timestamp in a static, writable field.
 */
using System;

static class BuildInfo3
{
	public static DateTime BuildTimestamp = new DateTime(2018,12,13,1,13,39,DateTimeKind.Utc);
}
