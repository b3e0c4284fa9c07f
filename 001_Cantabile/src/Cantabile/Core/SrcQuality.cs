/*
 * Three quality levels, implicitly numbered 0 for Fast through 2 for High.
 */
namespace Cantabile.Core
{
    public enum SrcQuality
    {
        Fast,
        Good,
        High,
    }
}
