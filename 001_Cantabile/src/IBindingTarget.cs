/// <summary>
/// Binding points that accept values, addressed by binding point id.
/// </summary>
public interface IBindingTarget
{
    /// <summary>Sets a value or invokes a command; index is the point's extra parameter.</summary>
    void SetBindingValue(int id, float value, uint time, int index);

    /// <summary>Current value of a point.</summary>
    float GetBindingValue(int id);

    /// <summary>Value range of a point; only Float and Integer points are asked.</summary>
    FloatRange GetBindingRange(int id) => throw new System.NotSupportedException();
}
