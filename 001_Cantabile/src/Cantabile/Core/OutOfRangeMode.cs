/*
 * How out-of-range values are handled; Discard is 0, the default.
 */
namespace Cantabile.Core
{
    public enum OutOfRangeMode
    {
        Discard = 0,
        Clamp = 1,
        Slide = 2,
    }
}
