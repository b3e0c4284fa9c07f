/*
 * Builds a dictionary from a sequence, keeping the first element seen for each key under the given
 * comparer instead of throwing on duplicates.
 */
using System;
using System.Collections.Generic;

internal static class DictionaryExtensions
{
    public static Dictionary<TKey, TElement> ToDictionaryKeepFirst<TSource, TKey, TElement>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector, IEqualityComparer<TKey> comparer)
    {
        Dictionary<TKey, TElement> d = new Dictionary<TKey, TElement>(comparer);
        // A null source yields an empty dictionary.
        if (source == null) return d;
        foreach (TSource element in source)
        {
            TKey k = keySelector(element);
            if (!d.ContainsKey(k))
                d.Add(k, elementSelector(element));
        }
        return d;
    }
}
