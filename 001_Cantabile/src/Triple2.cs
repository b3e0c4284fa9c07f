/// <summary>
/// Immutable three-value holder whose equality, hash and text all come from its three fields in
/// order. Name, Priority and color just return the first, second and third constructor arguments.
/// </summary>
internal sealed class Triple2<T0, T1, T2>
{
    [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T0 first;
    [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T1 second;
    [global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly T2 third;
    [global::System.Diagnostics.DebuggerHiddenAttribute]
    public Triple2(T0 a, T1 b, T2 o)
    {
        this.first = a;
        this.second = b;
        this.third = o;
    }
    public T0 Name
    {
        get
        {
            return this.first;
        }
    }
    public T1 Priority
    {
        get
        {
            return this.second;
        }
    }
    public T2 color
    {
        get
        {
            return this.third;
        }
    }
    [global::System.Diagnostics.DebuggerHiddenAttribute]
    public override bool Equals(object a)
    {
        Triple2<T0, T1, T2> b;
        // The as cast fails for null or any other type, which gives false. The fields are then
        // compared with each type's default comparer, so two null fields count as equal.
        return (((object)(b = a as Triple2<T0, T1, T2>)) != null) && global::System.Collections.Generic.EqualityComparer<T0>.Default.Equals(this.first, b.first) && global::System.Collections.Generic.EqualityComparer<T1>.Default.Equals(this.second, b.second) && global::System.Collections.Generic.EqualityComparer<T2>.Default.Equals(this.third, b.third);
    }
    [global::System.Diagnostics.DebuggerHiddenAttribute]
    public override int GetHashCode()
    {
        // Starts from a fixed seed, then for each field multiplies by -1521134295 and adds that
        // field's hash. A null field adds 0, and the field order changes the result.
        return (((1822109846 + global::System.Collections.Generic.EqualityComparer<T0>.Default.GetHashCode(this.first)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<T1>.Default.GetHashCode(this.second)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<T2>.Default.GetHashCode(this.third);
    }
    [global::System.Diagnostics.DebuggerHiddenAttribute]
    public override string ToString()
    {
        // A null field becomes a null argument, which string.Format prints as empty text.
        return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, StringTable2.cca(-1952071350), new object[] { this.first?.ToString(), this.second?.ToString(), this.third?.ToString() });
    }
}
