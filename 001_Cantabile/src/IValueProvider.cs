/// <summary>
/// Binding points whose value is an object (text, a name...), read by id.
/// </summary>
public interface IValueProvider
{
    object __nf15eec13b80012269ba64e0e(int id);
}
