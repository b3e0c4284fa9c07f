namespace Cantabile.Utils
{
    /// <summary>
    /// Timecode types
    /// </summary>
    internal enum TimeCodeKind
    {
        /// <summary>
        /// An unknown timecode
        /// </summary>
        Unknown,

        /// <summary>
        /// An opaque timecode type where only equality matters
        /// </summary>
        Opaque,

        /// <summary>
        /// Time in real world time units
        /// </summary>
        RealTime,

        /// <summary>
        /// Time in BPM/beat values
        /// </summary>
        MusicalTime,

        /// <summary>
        /// Time based on bars/beats/sixteenths/ticks
        /// </summary>
        Fraction,
    };
}
