/// <summary>
/// Program (preset) selection of a hosted object, used by bindings and the quick controller.
/// Objects without programs report none.
/// </summary>
public interface IPerformanceControl
{
    int GetProgramCount() => 0;

    int GetProgramIndex() => 0;

    void LoadPreset(int index)
    {
    }

    string GetPreset(int index) => null;

    int Presets() => GetProgramCount();
}
