/// <summary>
/// Binding points whose value is an object (text, a name...), read by id.
/// </summary>
public interface IValueProvider
{
    object GetObjectValue(int id);
}
