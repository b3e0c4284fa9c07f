/// <summary>
/// Told when a watched value changes.
/// </summary>
internal interface IChangeListener
{
    void __n21818a748be5da238a0db9d7(IBindingNotifier source);
}
