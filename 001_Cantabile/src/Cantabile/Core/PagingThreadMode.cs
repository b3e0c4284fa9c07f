/*
 * Paging thread settings, implicitly numbered 0 for Off through 2 for Aggressive.
 */
namespace Cantabile.Core
{
    public enum PagingThreadMode
    {
        Off,
        Normal,
        Aggressive,
    }
}
