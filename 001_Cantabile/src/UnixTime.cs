using System;

internal static class UnixTime
{
    // Convert a millisecond time to a date time instance
    public static DateTime FromUnixMilliseconds(long ms)
    {
        // The result has Kind Unspecified, with no time zone applied.
        return new DateTime(1970, 1, 1).AddMilliseconds(ms);
    }

    // Convert a date time to a millisecond time value
    public static long ToUnixMilliseconds(DateTime date)
    {
        // The cast truncates fractional milliseconds toward zero.
        return (long)(date - new DateTime(1970, 1, 1)).TotalMilliseconds;
    }
}
