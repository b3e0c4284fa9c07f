using System.Collections.Generic;

/// <summary>
/// Captured values of a rack's bindings, keyed by binding title (or preferences id); saved with
/// the rack host as a plain JSON object.
/// </summary>
public sealed class ValueSource : Dictionary<string, object>
{
    public void SetValue(string name, object value)
    {
        this[name] = value;
    }

    /// <summary>The stored value, or null when the name has none.</summary>
    public object GetValue(string name)
    {
        object value;
        return name != null && TryGetValue(name, out value) ? value : null;
    }

    public bool IsEmpty()
    {
        return Count == 0;
    }

    /// <summary>
    /// Tidies a source just read from JSON: entries without a value are dropped, as CaptureStates
    /// never stores them.
    /// </summary>
    public void DropEmptyValues()
    {
        foreach (var key in new List<string>(Keys))
        {
            if (this[key] == null)
                Remove(key);
        }
    }
}
