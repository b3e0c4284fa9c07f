/// <summary>
/// A handle on the shared resource store, as handed out by AppResources.GetStore.
/// </summary>
internal sealed class co
{
    readonly at _store;

    public co(at store)
    {
        _store = store;
    }
}
