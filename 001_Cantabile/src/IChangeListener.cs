/// <summary>
/// Told when a watched value changes.
/// </summary>
internal interface IChangeListener
{
    void OnValueChanged(IBindingNotifier source);
}
