/*
 * Typed and object-based enumeration contracts, where a typed enumerator also provides the
 * object-based cursor and a way to release resources.
 */
using System.Runtime.CompilerServices;

internal interface IGenericEnumerator<T> : IObjectEnumerator, IResourceReleaser
{
    [SpecialName]
    T Current();
}

internal interface IObjectEnumerator
{
    bool MoveNext();

    object Current();

    void Reset();
}

internal interface IGenericEnumerable<T> : IObjectEnumerable
{
    /// <summary>
    /// Implementers also supply GetObjectEnumerator from the inherited object-based contract.
    /// </summary>
    IGenericEnumerator<T> GetEnumerator();
}

internal interface IObjectEnumerable
{
    IObjectEnumerator GetObjectEnumerator();
}

internal interface IResourceReleaser
{
    void ReleaseResources();
}
