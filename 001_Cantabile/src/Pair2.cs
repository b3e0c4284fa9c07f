/*
 * A generic pair with read-only fields that are set once in the constructor. Equals compares both
 * parts with the default equality comparers for their types, and GetHashCode combines their hashes
 * with fixed multipliers. ToString fills a format string from StringTable2, passing null for any
 * null part. Debugger attributes hide the fields and the members from the debugger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class Pair2<T0, T1>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 resolvedValue;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 dynamicValue;

    [DebuggerHidden]
    public Pair2(T0 a, T1 b)
    {
        this.resolvedValue = a;
        this.dynamicValue = b;
    }
    public T0 resolved { get { return this.resolvedValue; } }
    public T1 @dynamic { get { return this.dynamicValue; } }
    [DebuggerHidden]
    public override bool Equals(object a)
    {
        Pair2<T0, T1> c = a as Pair2<T0, T1>;
        // A null argument, or a pair with different type arguments, gives false.
        return c != null && global::System.Collections.Generic.EqualityComparer<T0>.Default.Equals(this.resolvedValue, c.resolvedValue) && global::System.Collections.Generic.EqualityComparer<T1>.Default.Equals(this.dynamicValue, c.dynamicValue);
    }
    [DebuggerHidden]
    public override int GetHashCode()
    {
        // The default comparers hash null as 0, so null parts are allowed.
        return (415408557 + global::System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(this.resolvedValue)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(this.dynamicValue);
    }
    [DebuggerHidden]
    public override string ToString()
    {
        return string.Format((global::System.IFormatProvider)null, StringTable2.cca(-1952069917), new object[] { (this.resolvedValue != null ? this.resolvedValue.ToString() : null), (this.dynamicValue != null ? this.dynamicValue.ToString() : null) });
    }
}
