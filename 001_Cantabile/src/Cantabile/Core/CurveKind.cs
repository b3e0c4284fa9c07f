/*
 * Curve shapes; None is -1, so ExpandCompress, not None, is the zero default.
 */
namespace Cantabile.Core
{
    public enum CurveKind
    {
        None = -1,
        ExpandCompress = 0,
        Enhance = 1,
    }
}
