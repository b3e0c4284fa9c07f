/// <summary>
/// Told about each object while a rack activates its objects.
/// </summary>
public interface IActivationListener
{
    void OnObjectActivating(RoutableObject obj);
    void OnObjectActivated(RoutableObject obj);
}
