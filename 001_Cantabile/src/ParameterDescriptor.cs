/// <summary>
/// One entry of the network API's list of available binding points: the point's path name, its
/// display name, whether it is a source, the names of its index levels, its kind and its
/// parameter kind (both camel case).
/// </summary>
internal sealed class ParameterDescriptor<TName, TDisplayName, TSource, TIndicies, TKind, TParameterType>
{
    public ParameterDescriptor(TName name, TDisplayName displayName, TSource source, TIndicies indicies, TKind kind, TParameterType parameterType)
    {
        this.name = name;
        this.displayName = displayName;
        this.source = source;
        this.indicies = indicies;
        this.kind = kind;
        this.parameterType = parameterType;
    }

    public TName name { get; }

    public TDisplayName displayName { get; }

    public TSource source { get; }

    public TIndicies indicies { get; }

    public TKind kind { get; }

    public TParameterType parameterType { get; }

    public override string ToString()
    {
        return string.Format("{{ name = {0}, displayName = {1}, source = {2}, indicies = {3}, kind = {4}, parameterType = {5} }}", name, displayName, source, indicies, kind, parameterType);
    }
}
