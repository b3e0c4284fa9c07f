/*
 * Describes a named channel with a comma-separated alias list and an input flag, and picks
 * descriptors whose name or aliases match a given name; setting the name or the input flag calls
 * an overridable hook.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class ChannelDescriptor
{
    public ChannelDescriptor()
    {
    }

    string _name;

    [Configurable("name")]
    public string Name
    {
        get { return _name; }
        set
        {
            _name = value;
            OnChanged();
        }
    }

    string _aliases;

    [Configurable("aliases")]
    public string Aliases
    {
        get { return _aliases; }
        set { _aliases = value; }
    }

    /// <summary>
    /// A null alias string gives an empty sequence, and " a, ,b " yields "a" and "b" because
    /// entries that are blank after trimming are dropped.
    /// </summary>
    public IEnumerable<string> SplitAliases()
    {
        return (_aliases ?? string.Empty)
                    .Split(',')
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrEmpty(x));
    }


    /// <summary>
    /// Exact name matches come first, then alias matches. The second pass skips items whose name
    /// already matched, so no item is yielded by both passes. The items sequence is enumerated
    /// twice.
    /// </summary>
    public static IEnumerable<T> FilterByName<T>(IEnumerable<T> items, string instrumentName) where T : ChannelDescriptor
    {
        // Try full name match first
        foreach (var i in items)
        {
            if (i.Name == instrumentName)
                yield return i;
        }

        foreach (var i in items)
        {
            if (i.Name != instrumentName && i.SplitAliases().Contains(instrumentName))
                yield return i;
        }
    }

    public IEnumerable<string> GetAliasNames()
    {
        return SplitAliases().Select(x => $"'{x}'");
    }

    public string Describe()
    {
        return string.Format("'{0}'", Name);
    }

    [Configurable("isInput")]
    public bool IsInput
    {
        get { return _isInput; }
        set
        {
            _isInput = value;
            OnChanged();
        }
    }


    /// <summary>
    /// Runs after Name or IsInput is assigned; assigning Aliases does not call it.
    /// </summary>
    protected virtual void OnChanged() { }
    bool _isInput;
}
