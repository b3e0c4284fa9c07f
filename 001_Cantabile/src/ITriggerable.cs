/// <summary>
/// Receives value change notifications of a binding point.
/// </summary>
public interface ITriggerable
{
    /// <summary>The value changed; read it again from the source.</summary>
    void Trigger();

    void Trigger(float value);

    void Trigger(object value);
}
