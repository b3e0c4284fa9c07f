namespace Cantabile
{
    /// <summary>
    /// A colors that can be specified by name
    /// </summary>
    public enum BasicColor
    {
        /// <summary>
        /// No color specified, used the auto colour
        /// </summary>
        Auto = -1,

        /// <summary>
        /// No colour specified, use the default
        /// </summary>
        Default = 0,

        /// <summary>
        /// Follows Default = 0, so the named colours run from 1 (Red) to 14 (Brown).
        /// </summary>
        Red,
        Maroon,
        Green,
        Lime,
        Blue,
        Navy,
        Yellow,
        Olive,
        Fuscia,
        Purple,
        Cyan,
        Teal,
        Orange,
        Brown
    }
}
