/*
 * Scores how well a pattern matches a text as an in-order, case-insensitive subsequence, favouring
 * matches that begin at the text start or a word start and characters that directly follow one
 * another.
 */
using System;
using System.Linq;

internal static class FuzzyMatcher
{
    /// <summary>
    /// This string searching algorithm returns a priority (higher is better) indicating
    /// the relevance of <paramref name="fullText"/> to <paramref name="pattern"/>.
    /// </summary>
    public static double Similarity(string fullText, string pattern)
    {
        if (fullText == null)
        {
            throw new ArgumentNullException(ResourceStrings.byg(-1339221983));
        }
        if (pattern == null)
        {
            throw new ArgumentNullException(ResourceStrings.byg(-1339221974));
        }

        fullText = fullText.ToLower();
        pattern = pattern.ToLower();

        if (pattern.Length == 0)
        {
            return 0;
        }

        // Tries each occurrence of the pattern's first character as a starting point and keeps the
        // best score; if that character never occurs, the result is 0.
        int start = 0;
        double priority = 0;
        while (true)
        {
            int matchStart = fullText.IndexOf(pattern[0], start);
            if (matchStart < 0)
            {
                return priority;
            }

            priority = Math.Max(MatchScore(fullText, pattern, matchStart), priority);
            start = matchStart + 1;
        }
    }

    public static double MatchScore(string fullText, string pattern, int matchStart)
    {
        // Example: for "hello world" and "wo" starting at 6, 'w' earns 5 for following a space, 1
        // for adjacency and 1 for matching, then 'o' at 7 adds 2, giving 9.
        int priority = (matchStart == 0) ? 5 : 0;

        int index = matchStart;
        bool isFirst = true;
        foreach (char ch in pattern)
        {
            int matchIndex = fullText.IndexOf(ch, index);
            if (matchIndex < 0)
            {
                // A pattern character missing after the previous match makes the whole attempt
                // score 0.
                return 0;
            }
            if (isFirst)
            {
                if ((matchIndex == 0) || char.IsWhiteSpace(fullText[matchIndex - 1]))
                {
                    priority += 5;
                }
            }
            if (matchIndex == index)
            {
                priority++;
            }
            priority++;
            index = (matchIndex + 1);
            isFirst = false;
        }
        return priority;
    }
}
