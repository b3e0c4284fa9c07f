/*
 * Tags each occurrence of a string that appears more than once with its running occurrence number,
 * and passes unique strings through unchanged.
 */
using System.Linq;

internal static class StringExtensions {
    public static System.Collections.Generic.IEnumerable<string> NumberDuplicates(this System.Collections.Generic.IEnumerable<string> source) {
        System.Collections.Generic.Dictionary<string, int> counters = source
            .Distinct()
            .Where(item => source.Count(other => other == item) > 1)
            .ToDictionary(item => item, item => 0);
        // For a, b, a: the first a is formatted with count 1 and the second with count 2, while b
        // is returned as is.
        foreach (string item in source) {
            if (counters.ContainsKey(item)) {
                counters[item]++;
                yield return string.Format(StringTable2.cca(-1952068751), item, counters[item]);
            } else {
                yield return item;
            }
        }
    }
}
