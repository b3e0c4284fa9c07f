internal sealed partial class TrackBinding
{
    /// <summary>
    /// Binding point ids, as listed by GetBindingPoints.
    /// </summary>
    private enum BindingId
    {
        SelectedFile = 0,
        SelectedFileIndex = 1,
        NextFile = 2,
        PreviousFile = 3,
        Gain = 4,
        Position = 5,
        Pan = 6,
        Fade = 7,
        Speed = 8,
        Stop = 9,
        Pause = 10,
        Start = 11,
        PauseSwitch = 12,
        StartSwitch = 13,
        /// <summary>
        /// The numbering jumps from 13 to 16, so ids 14 and 15 are unused. A member added after
        /// StartSwitch without an explicit value would take 14.
        /// </summary>
        Name = 16,
        Category = 17,
        Description = 18,
        Color = 19,
    }
}
