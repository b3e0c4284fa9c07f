using System.Collections.Generic;

/// <summary>
/// An object offering binding points, found by name and possibly indexed by one or more levels
/// (for example a MIDI port by channel). Resolving a full set of indices gives the BindingSource
/// that lists the points.
/// </summary>
public interface IBindingSource
{
    /// <summary>Name stored in bindings to find this source again.</summary>
    string GetStoredName();

    /// <summary>Display name.</summary>
    string GetBindingDisplayName();

    /// <summary>Older names that also resolve to this source.</summary>
    IEnumerable<string> GetBindingAliases();

    /// <summary>Whether bindings can take their input from this source.</summary>
    bool __n7b1c92a38126d36a3ff79155();

    /// <summary>Whether bindings can send to this source (as a target).</summary>
    bool CanBindAsTarget();

    /// <summary>Number of index levels; zero for a source that resolves without indices.</summary>
    int GetIndexLevelCount();

    /// <summary>Name of an index level.</summary>
    string GetIndexLevelName(int level) => throw new System.NotSupportedException();

    /// <summary>Values an index level can take.</summary>
    IEnumerable<int> GetIndexLevelValues(int level) => throw new System.NotSupportedException();

    /// <summary>Display text of one value of an index level.</summary>
    string GetIndexValueText(int level, int value) => throw new System.NotSupportedException();

    /// <summary>The binding points for one choice of indices.</summary>
    BindingSource ResolveBindingPoints(int[] indices);
}
