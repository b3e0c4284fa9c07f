/// <summary>
/// The tempo flash settings the metronome binding points switch (TempoFlashController).
/// </summary>
public interface IFlashTempo
{
    bool GetFlashingEnabled();

    void SetFlashingEnabled(bool value);

    bool GetFlashWhenStopped();

    void SetFlashWhenStopped(bool value);

    void __n7d74ba0769ba352bb4602973(bool value) => SetFlashingEnabled(value);

    void __n435899c7e2afc5684a984495(bool value) => SetFlashWhenStopped(value);

    bool __n12cb260bbf3ce06ddfd0f06a() => GetFlashingEnabled();

    bool __n607c4e7338dab36489a0ac66() => GetFlashWhenStopped();
}
