/*
 * Orders strings so that runs of digits compare by numeric value, putting item2 before item10,
 * while other text compares case-insensitively. Compare walks both strings together and finds the
 * next digit in each. It compares the text before that digit, then parses and compares the two
 * numbers. A shared Instance is provided.
 */
using Cantabile.Core.ViewModels;
using Cantabile.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class NaturalStringComparer : IComparer<string>
{
    public NaturalStringComparer()
    {
    }

    public static NaturalStringComparer Instance = new NaturalStringComparer();

    private int FindDigit(string text, int start)
    {
        for (int i = start; i < text.Length; i++)
        {
            if (char.IsDigit(text[i]))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Advances position past the digit run and returns its value. Returns int.MaxValue when the
    /// run does not parse as an int, such as 99999999999.
    /// </summary>
    private int ParseNumber(string text, ref int position)
    {
        int i = position;
        while (position < text.Length && char.IsDigit(text[position]))
        {
            position++;
        }
        int value;
        return int.TryParse(text.Substring(i, position - i), out value) ? value : int.MaxValue;
    }

    public int Compare(string a, string b)
    {
        int posA;
        int posB;
        int digitA;
        int length = Math.Max(a.Length, b.Length);
        posA = 0;
        posB = 0;
        while (posA < a.Length && posB < b.Length)
        {
            digitA = this.FindDigit(a, posA);
            int digitB = this.FindDigit(b, posB);
            // Digit positions are absolute indices, so numbers are compared only when both next
            // digits sit at the same index. For a2 vs ab2, the digits sit at 1 and 2. That case,
            // or a string with no further digits, falls back to comparing the rest as text.
            if (digitA != digitB || digitA < 0 || digitB < 0)
            {
                return string.Compare(a, posA, b, posB, length, true);
            }
            if (digitA > 0)
            {
                int prefixResult = string.Compare(a, posA, b, posB, digitA - posA, true);
                if (prefixResult != 0)
                {
                    return prefixResult;
                }
            }
            posA = digitA;
            posB = digitB;
            // Trace for item2 vs item10: both digits sit at 4 and the prefixes "item" are equal.
            // Then 2 < 10, so the result is -1.
            int numberA = this.ParseNumber(a, ref posA);
            int numberB = this.ParseNumber(b, ref posB);
            if (numberA > numberB)
            {
                return 1;
            }
            if (numberB > numberA)
            {
                return -1;
            }
            // Both runs overflowed to int.MaxValue. With leading zeros stripped, the longer run is
            // larger, and runs of equal length compare digit by digit.
            if (numberA == int.MaxValue)
            {
                string runA = a.Substring(digitA, posA - digitA).TrimStart('0');
                string runB = b.Substring(digitB, posB - digitB).TrimStart('0');
                int runResult = runA.Length != runB.Length ? runA.Length.CompareTo(runB.Length) : string.CompareOrdinal(runA, runB);
                if (runResult != 0)
                {
                    return runResult;
                }
            }
        }
        // Reached when the loop ends without a decision, and the string exhausted first sorts
        // first. For a1 vs a1b, both numbers are 1, and a ends first, giving -1.
        if (posA == a.Length && posB == b.Length)
        {
            return 0;
        }
        if (posA == a.Length)
        {
            return -1;
        }
        return 1;
    }
}
