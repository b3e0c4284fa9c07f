/*
 * A tree of named settings nodes, each holding child nodes and string key/value pairs, with
 * lookups that convert the stored text into typed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

internal sealed class SettingsNode
{
    public string name;
    public List<SettingsNode> children;
    public Dictionary<string, string> values;

    public SettingsNode(string name)
    {
        this.name = name;
        children = new List<SettingsNode>();
        values = new Dictionary<string, string>();
    }

    public SettingsNode GetOrAddChild(string name, bool create)
    {
        // Takes the first child whose name matches exactly, case included; returns null when there
        // is none and create is false.
        var child = children.FirstOrDefault(x => x.name == name);
        if (child == null && create)
        {
            child = new SettingsNode(name);
            children.Add(child);
        }

        return child;
    }

    public IEnumerable<SettingsNode> EnumerateNumberedChildren(string seriesName, int index)
    {
        for (int i = index; ; i++)
        {
            // Formats seriesName with i, so "Item{0}" starting from 1 gives Item1, Item2 and so
            // on, and stops at the first missing number, which hides any children after a gap.
            var child = GetOrAddChild(string.Format(seriesName, i), false);
            if (child == null)
                yield break;

            yield return child;
        }
    }

    public object GetValue(Type type, string key, object defaultValue)
    {
        string value;
        // A missing key returns defaultValue unchanged; other types go through Convert.ChangeType
        // with the invariant culture, which throws on text it cannot convert.
        if (!values.TryGetValue(key, out value))
            return defaultValue;

        // Parse bool
        if (type == typeof(bool))
        {
            int t;
            // Bools are stored as integers: any nonzero number is true, and text that is not an
            // integer, such as "true", reads as false.
            return (Int32.TryParse(value, out t) && t != 0);
        }

        // Convert
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    public T GetValue<T>(string key, T defaultValue)
    {
        // defaultValue is returned as given when the key is missing, so it must already be a T.
        return (T)GetValue(typeof(T), key, defaultValue);
    }

    public override string ToString()
    {
        if (!string.IsNullOrEmpty(name))
            return string.Format("[{0}]", name);
        else
            return base.ToString();
    }
}
