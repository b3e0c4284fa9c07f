/*
 * Immutable two-value holder with value equality: Equals and GetHashCode compare both elements
 * through the default EqualityComparer of each type, so equal pairs hash alike and can serve as
 * dictionary keys, while ToString formats both elements through a StringTable2 format string.
 */
using System;
using System.Collections.Generic;

internal sealed class Pair<T0, T1>
{
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    readonly T0 first;
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    readonly T1 second;


    [System.Diagnostics.DebuggerHidden]
    public Pair(T0 it0, T1 it1)
    {
        first = it0;
        second = it1;
    }

    public T0 GetFirst()
    {
        return this.first;
    }

    public T1 GetSecond()
    {
        return this.second;
    }
    [System.Diagnostics.DebuggerHidden]
    public override bool Equals(object item)
    {
        // The class is sealed, so this cast succeeds only for another Pair with the same type
        // arguments, and null elements compare equal to null through the default comparers.
        var other = item as Pair<T0, T1>;
        return other != null
            && EqualityComparer<T0>.Default.Equals(first, other.first)
            && EqualityComparer<T1>.Default.Equals(second, other.second);
    }
    [System.Diagnostics.DebuggerHidden]
    public override int GetHashCode()
    {
        return (1399238343 + EqualityComparer<T0>.Default.GetHashCode(first)) * -1521134295 + EqualityComparer<T1>.Default.GetHashCode(second);
    }

    [System.Diagnostics.DebuggerHidden]
    public override string ToString()
    {
        return string.Format(null, StringTable2.GetString(-1952071079), first?.ToString(), second?.ToString());
    }
}
