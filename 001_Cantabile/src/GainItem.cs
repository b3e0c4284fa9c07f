/// <summary>
/// Fixed item ids of the master gains in the surface binding; channel ids start at 1000.
/// </summary>
public enum GainItem
{
    MasterOutput = 0,
    MasterInput = 1,
}
