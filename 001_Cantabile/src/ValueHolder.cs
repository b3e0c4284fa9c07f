/*
 * Holds one immutable value and compares by it. Equals and GetHashCode use the default comparer
 * for T0. ToString wraps the value's text in parentheses, so a null value prints "()".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class ValueHolder<T0>
{
    /// <summary>
    /// Hidden from the debugger; the value property exposes it.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 _value;

    [DebuggerHidden]
    public ValueHolder(T0 value)
    {
        this._value = value;
    }

    public T0 value
    {
        get
        {
            return this._value;
        }
    }

    [DebuggerHidden]
    public override bool Equals(object obj)
    {
        var other = obj as ValueHolder<T0>;
        return other != null && EqualityComparer<T0>.Default.Equals(this._value, other._value);
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        // The fixed offset is added to the value's hash, so holders of equal values hash alike.
        return -1676546487 + EqualityComparer<T0>.Default.GetHashCode(this._value);
    }

    [DebuggerHidden]
    public override string ToString()
    {
        // A null argument formats as empty text, which gives "()".
        return string.Format(null, "({0})", new object[]
        {
            this._value?.ToString()
        });
    }
}
