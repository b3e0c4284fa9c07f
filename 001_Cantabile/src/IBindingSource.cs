using System.Collections.Generic;

/// <summary>
/// An object offering binding points, found by name and possibly indexed by one or more levels
/// (for example a MIDI port by channel). Resolving a full set of indices gives the BindingSource
/// that lists the points.
/// </summary>
public interface IBindingSource
{
    /// <summary>Name stored in bindings to find this source again.</summary>
    string __nd289ea480e73ac87b084f36e();

    /// <summary>Display name.</summary>
    string __n85c92a235eb4ba2cc6043d49();

    /// <summary>Older names that also resolve to this source.</summary>
    IEnumerable<string> __n9b169f024526e1b0b79ed45e();

    /// <summary>Whether bindings can take their input from this source.</summary>
    bool __n7b1c92a38126d36a3ff79155();

    /// <summary>Whether bindings can send to this source (as a target).</summary>
    bool __nc33d0a79aac608246642db13();

    /// <summary>Number of index levels; zero for a source that resolves without indices.</summary>
    int __n0dcb05221b0b32f18cd81cb6();

    /// <summary>Name of an index level.</summary>
    string __n76a298253528f84c9280ebb9(int level) => throw new System.NotSupportedException();

    /// <summary>Values an index level can take.</summary>
    IEnumerable<int> __n5858dddef8a5a5ed474e5e2b(int level) => throw new System.NotSupportedException();

    /// <summary>Display text of one value of an index level.</summary>
    string __nbd824af3c355cc4531522082(int level, int value) => throw new System.NotSupportedException();

    /// <summary>The binding points for one choice of indices.</summary>
    BindingSource __n934dbc3c738c3946ac501a42(int[] indices);
}
