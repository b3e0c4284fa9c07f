/*
 * Holds a watch id and a watched value, neither of which changes after construction, and compares
 * pairs by value. Equals, GetHashCode and ToString all read the two fields, using the default
 * comparers for equality and hashing.
 */
using System.Collections.Generic;

/// <summary>
/// Payload of a watch message: the watch id and the watched point's value.
/// </summary>
internal sealed class WatchedValue<TWatchId, TValue>
{
    private readonly TWatchId _watchId;
    private readonly TValue _value;

    public WatchedValue(TWatchId watchId, TValue value)
    {
        _watchId = watchId;
        _value = value;
    }

    public TWatchId watchId => _watchId;

    public TValue value => _value;

    public override bool Equals(object obj)
    {
        // A null or a pair with other type arguments fails the cast and compares unequal.
        var other = obj as WatchedValue<TWatchId, TValue>;
        return other != null && EqualityComparer<TWatchId>.Default.Equals(_watchId, other._watchId) && EqualityComparer<TValue>.Default.Equals(_value, other._value);
    }

    public override int GetHashCode()
    {
        return EqualityComparer<TWatchId>.Default.GetHashCode(_watchId) * -1521134295 + EqualityComparer<TValue>.Default.GetHashCode(_value);
    }

    public override string ToString()
    {
        return string.Format("{{ watchId = {0}, value = {1} }}", _watchId, _value);
    }
}
