/// <summary>
/// Immutable pair holding a string key and an untyped value, both returned exactly as given.
/// </summary>
internal sealed class KeyValueEntry
{
    private string _key;
    private object _value;

    public KeyValueEntry(string key, object value)
    {
        _key = key;
        _value = value;
    }

    public string GetKey()
    {
        return _key;
    }

    public object GetValue()
    {
        return _value;
    }
}
