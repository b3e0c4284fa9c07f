/*
 * Declares six static classes that each expose one identical UTC timestamp through a public static
 * Stamp field.
 */
using System;

static class BuildStampAlpha
{
    /// <summary>
    /// Stamp is a static field that is neither readonly nor const, so callers can reassign it, and
    /// each class keeps its own value.
    /// </summary>
    public static DateTime Stamp = new DateTime (2018, 12, 13, 1, 3, 53, DateTimeKind.Utc);
}

static class BuildStampBeta
{
    public static DateTime Stamp = new DateTime (2018, 12, 13, 1, 3, 53, DateTimeKind.Utc);
}

static class BuildStampGamma
{
    public static DateTime Stamp = new DateTime (2018, 12, 13, 1, 3, 53, DateTimeKind.Utc);
}

static class BuildStampDelta
{
    public static DateTime Stamp = new DateTime (2018, 12, 13, 1, 3, 53, DateTimeKind.Utc);
}

static class BuildStampEpsilon
{
    public static DateTime Stamp = new DateTime (2018, 12, 13, 1, 3, 53, DateTimeKind.Utc);
}

static class BuildStampZeta
{
    public static DateTime Stamp = new DateTime (2018, 12, 13, 1, 3, 53, DateTimeKind.Utc);
}
