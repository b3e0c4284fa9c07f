using System.Collections.Generic;

/// <summary>
/// Helpers over arrays returned by GetCustomAttributes and similar lists.
/// </summary>
internal static class AttributeHelper
{
    public static bool HasItems<T>(IEnumerable<T> items)
    {
        if (items == null)
            return false;
        using (var e = items.GetEnumerator())
            return e.MoveNext();
    }

    // The first item, or default when there is none
    public static T GetFirst<T>(IEnumerable<T> items)
    {
        if (items != null)
        {
            foreach (var item in items)
                return item;
        }
        return default(T);
    }
}
