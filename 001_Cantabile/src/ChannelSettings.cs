/*
 * A settings record for one channel assignment, with a configurable driver channel name and mix
 * level. Both placement properties always read None.
 */
using Cantabile;
using System;

public sealed class ChannelSettings : AssignmentRecord
{
    public ChannelSettings()
    {
        // A new record starts at a mix level of 1 rather than 0.
        MixLevel = 1;
    }

    [Configurable("driverChannel")]
    public string AssignedChannel { get; set; }

    [Configurable("mixLevel")]
    public float MixLevel { get; set; }

    [FieldPropertyMarker]
    public PanPlacement PanPlacement { get { return PanPlacement.None; } set { throw new InvalidOperationException(StringTable2.Get(-1952118543)); } }

    [FieldPropertyMarker]
    public FadePlacement FadePlacement { get { return FadePlacement.None; } set { throw new InvalidOperationException(StringTable2.Get(-1952118640)); } }

}
