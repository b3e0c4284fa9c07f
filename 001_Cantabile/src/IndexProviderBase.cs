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
}
