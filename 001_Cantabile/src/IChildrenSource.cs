using System.Collections.Generic;

/// <summary>
/// An object whose child objects are listed (flattened) by item pickers.
/// </summary>
public interface IChildrenSource
{
    IEnumerable<object> GetChildren();
}
