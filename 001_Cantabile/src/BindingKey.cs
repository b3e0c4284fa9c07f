/*
 * BindingKey is an immutable value key made of six generic parts: a watch id, kind, channel,
 * controller, value and value range. Each part is set once in the constructor and read back
 * through a matching property. Equals and GetHashCode both cover all six parts in the same order,
 * so two keys built from equal parts match in hash-based collections. ToString formats the six
 * parts into one string for display.
 */
using System;

/// <summary>
/// Equality only holds between keys with exactly the same six type arguments, because Equals casts
/// with `as` to this closed generic type.
/// </summary>
sealed class BindingKey<TWatchId, TKind, TChannel, TController, TValue, TValueRange> {
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    readonly TWatchId _watchId;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    readonly TKind _kind;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    readonly TChannel _channel;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    readonly TController _controller;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    readonly TValue _value;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    readonly TValueRange _valueRange;

    [System.Diagnostics.DebuggerHiddenAttribute]
    public BindingKey(TWatchId watchId, TKind kind, TChannel channel, TController controller, TValue value, TValueRange valueRange) {
        _watchId = watchId;
        _kind = kind;
        _channel = channel;
        _controller = controller;
        _value = value;
        _valueRange = valueRange;
    }

    public TWatchId watchId {
        get {
            return _watchId;
        }
    }

    public TKind kind {
        get {
            return _kind;
        }
    }

    public TChannel channel {
        get {
            return _channel;
        }
    }

    public TController controller {
        get {
            return _controller;
        }
    }

    public TValue value {
        get {
            return _value;
        }
    }

    public TValueRange valueRange {
        get {
            return _valueRange;
        }
    }
    /// <summary>
    /// Returns false for null or any other type. Otherwise it compares each part with
    /// EqualityComparer&lt;T&gt;.Default, so null parts compare equal to null parts and value-type
    /// parts avoid boxing.
    /// </summary>
    [System.Diagnostics.DebuggerHiddenAttribute]
    public override bool Equals(object obj) {
        BindingKey<TWatchId, TKind, TChannel, TController, TValue, TValueRange> other = obj as BindingKey<TWatchId, TKind, TChannel, TController, TValue, TValueRange>;
        return other != null && System.Collections.Generic.EqualityComparer<TWatchId>.Default.Equals(_watchId, other._watchId) && System.Collections.Generic.EqualityComparer<TKind>.Default.Equals(_kind, other._kind) && System.Collections.Generic.EqualityComparer<TChannel>.Default.Equals(_channel, other._channel) && System.Collections.Generic.EqualityComparer<TController>.Default.Equals(_controller, other._controller) && System.Collections.Generic.EqualityComparer<TValue>.Default.Equals(_value, other._value) && System.Collections.Generic.EqualityComparer<TValueRange>.Default.Equals(_valueRange, other._valueRange);
    }

    /// <summary>
    /// Starts from a fixed seed. For each part in declaration order, it multiplies the running
    /// total by -1521134295 and adds that part's hash. Arithmetic relies on silent integer
    /// wraparound. Reordering the parts changes every hash but not equality.
    /// </summary>
    [System.Diagnostics.DebuggerHiddenAttribute]
    public override int GetHashCode() {
        return (((((230499744 + System.Collections.Generic.EqualityComparer<TWatchId>.Default.GetHashCode(_watchId)) * -1521134295 + System.Collections.Generic.EqualityComparer<TKind>.Default.GetHashCode(_kind)) * -1521134295 + System.Collections.Generic.EqualityComparer<TChannel>.Default.GetHashCode(_channel)) * -1521134295 + System.Collections.Generic.EqualityComparer<TController>.Default.GetHashCode(_controller)) * -1521134295 + System.Collections.Generic.EqualityComparer<TValue>.Default.GetHashCode(_value)) * -1521134295 + System.Collections.Generic.EqualityComparer<TValueRange>.Default.GetHashCode(_valueRange);
    }

    /// <summary>
    /// A null part becomes null through the `?.` calls and is passed to the format as a null
    /// argument.
    /// </summary>
    [System.Diagnostics.DebuggerHiddenAttribute]
    public override string ToString() {
        return string.Format((System.IFormatProvider)null, StringTable2.Get(-1952070467), new object[] { _watchId?.ToString(), _kind?.ToString(), _channel?.ToString(), _controller?.ToString(), _value?.ToString(), _valueRange?.ToString() });
    }
}
