using Cantabile;

/// <summary>
/// One channel route of a mix: the channel it feeds, its level and its pan and fade placements.
/// </summary>
public interface AssignmentRecord
{
    string AssignedChannel { get; set; }

    float MixLevel { get; set; }

    PanPlacement PanPlacement { get; set; }

    FadePlacement FadePlacement { get; set; }
}
