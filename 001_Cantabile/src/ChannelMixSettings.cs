/*
 * Configurable record of a channel assignment with mix level, pan and fade placement; MixLevel
 * starts at 1, the others at their type defaults.
 */
using Cantabile;

public sealed class ChannelMixSettings : AssignmentRecord
{
    public ChannelMixSettings()
    {
        MixLevel = 1f;
    }

    [Configurable("assignedChannel")]
    public string AssignedChannel { get; set; }

    [Configurable("mixLevel")]
    public float MixLevel { get; set; }

    [Configurable("panPlacement")]
    public PanPlacement PanPlacement { get; set; }

    [Configurable("fadePlacement")]
    public FadePlacement FadePlacement { get; set; }
}
