/*
 * Output format choice for wave writing; Auto is 0, the default.
 */
namespace Cantabile.Core
{
    public enum WaveWriterFormat
    {
        Auto,
        Wave,
        Wave64,
    }
}
