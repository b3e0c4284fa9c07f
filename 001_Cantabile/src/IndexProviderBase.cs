using System.Collections.Generic;

/// <summary>
/// The choices of an enumerated binding parameter (e.g. program or state numbers), with a label
/// for each and a title for the chooser.
/// </summary>
public interface IndexProviderBase
{
    IEnumerable<int> GetIndices();
    string GetItemLabel(int index);
    string GroupTitle();

    IEnumerable<int> __ne480aa444cd6b33156376500() => GetIndices();
    string __n2d2522b4809148d684b81d59(int index) => GetItemLabel(index);
    string __n884d99358c9c70e059427bc8() => GroupTitle();
}
