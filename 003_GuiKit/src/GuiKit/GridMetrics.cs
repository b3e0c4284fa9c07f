#region usings
using System.Linq;
#endregion
namespace GuiKit
{
    /// <summary>
    /// A class containing information about the size of a grid cell.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class GridMetrics
    {
        public const double Auto = -2;
        public const double Stretch = -1;

        /// <summary>
        /// The actual size of a grid cell.
        /// </summary>
        public double size = -2;

        /// <summary>
        /// The space distribution weight to be used when calculating a row/column width/height.
        /// </summary>
        public double weight = 1;

        /// <summary>
        /// The value range the sizer may resolve this row or column to.
        /// </summary>
        public double minSize;
        public double maxSize;

        public Gravity gravity;

        /// <summary>
        /// The size the sizer settled on, which layout reads to place cells.
        /// </summary>
        public double resolvedSize;

        public GridMetrics()
        {
        }

        /// <summary>
        /// Each element gets its own instance, so changing one entry never affects the others.
        /// </summary>
        public static GridMetrics[] Repeat(int count, double size)
        {
            var size_ = size;
            return Enumerable.Repeat(0, count).Select(a => new GridMetrics { size = size_ }).ToArray();
        }

        public static GridMetrics[] FromSizes(params double[] sizes)
        {
            return sizes.Select(a => new GridMetrics { size = a }).ToArray();
        }
    }
}
