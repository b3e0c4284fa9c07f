internal sealed partial class BindingPointProvider
{
    /// <summary>
    /// Ids 0 and 1 are the rack's output and input gain; 2 is the start command, which refreshes
    /// the current state.
    /// </summary>
    private enum BindingPointId
    {
        OutputGain = 0,
        InputGain = 1,
        StopCommand = 2,
    }
}
