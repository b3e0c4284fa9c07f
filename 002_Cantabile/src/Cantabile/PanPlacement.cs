namespace Cantabile
{
    /// <summary>
    /// PanPlacement defines where the Pan control is placed when editing an audio connection pipe
    /// </summary>
    internal enum PanPlacement
    {
        /// <summary>
        /// No pan control is placed
        /// </summary>
        None,

        /// <summary>
        /// The pan control is placed after the balance control
        /// </summary>
        LeftBalance,

        /// <summary>
        /// The pan control is placed before the balance control
        /// </summary>
        RightBalance,

        /// <summary>
        /// The pan control is placed after the gain control
        /// </summary>
        LeftPan,

        /// <summary>
        /// The pan control is placed before the gain control
        /// </summary>
        RightPan,
    }
}
