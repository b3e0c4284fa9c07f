namespace Cantabile
{
    /// <summary>
    /// Defines the time format used for metronome tempo events
    /// </summary>
    internal enum TimeFormat
    {
        /// <summary>
        /// Musical time format where time intervals are measured in beats per sixteenth note
        /// </summary>
        Musical = 0,

        /// <summary>
        /// Real time format where time intervals are measured in seconds
        /// </summary>
        Realtime = 1,
    }
}
