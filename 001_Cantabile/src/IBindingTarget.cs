/// <summary>
/// Binding points that accept values, addressed by binding point id.
/// </summary>
public interface IBindingTarget
{
    /// <summary>Sets a value or invokes a command; index is the point's extra parameter.</summary>
    void __n65a3c93ce8406ce44ad137a2(int id, float value, uint time, int index);

    /// <summary>Current value of a point.</summary>
    float __n21ff4eb60e60b9be9ee6a447(int id);

    /// <summary>Value range of a point; only Float and Integer points are asked.</summary>
    FloatRange __nebcecbef9298a68c78d6a31e(int id) => throw new System.NotSupportedException();
}
