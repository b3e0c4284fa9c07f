/// <summary>
/// The tempo flash settings the metronome binding points switch (TempoFlashController).
/// </summary>
public interface IFlashTempo
{
    bool GetFlashingEnabled();

    void SetFlashingEnabled(bool value);

    bool GetFlashWhenStopped();

    void SetFlashWhenStopped(bool value);
}
