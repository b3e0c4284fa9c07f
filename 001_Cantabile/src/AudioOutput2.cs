/// <summary>
/// A source of channel levels for meters (a native meter node or a group merging several).
/// Activate/Deactivate are reference counted; ProcessCycle reads the levels once per timer tick.
/// A LevelMeter calls the names of the second group and disposes the source it is given up.
/// </summary>
public interface AudioOutput2
{
    void Activate();

    void Deactivate();

    void ProcessCycle(uint cycle);

    float GetLevel(int channel);

    int GetCount() => GetChannelCount();

    int GetChannelCount() => GetCount();

    void SettingChannelCount() => Activate();

    void OnTimer(uint tick) => ProcessCycle(tick);

    float GetChannelLevel(int channel) => GetLevel(channel);

    void Dispose() => Deactivate();
}
