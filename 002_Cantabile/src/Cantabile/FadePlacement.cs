namespace Cantabile
{
    /// <summary>
    /// FadePlacement defines where the Fade control is placed when editing an audio connection pipe
    /// </summary>
    internal enum FadePlacement
    {
        /// <summary>
        /// No fade control
        /// </summary>
        None,

        /// <summary>
        /// Fade control placed after rear balance control
        /// </summary>
        RearBalance,

        /// <summary>
        /// Fade control placed before front balance control
        /// </summary>
        FrontBalance,

        /// <summary>
        /// Fade control placed after rear pan control
        /// </summary>
        RearPan,

        /// <summary>
        /// Fade control placed before front pan control
        /// </summary>
        FrontPan,
    }

}
