/*
 * Converts MIDI program numbers between a packed integer and the text users type, with the program
 * in the low 7 bits and the bank above it. Parsing and formatting both read the shared static
 * ProgramNumberOffset and NumberFormat, so program 0 shows as 1 by default, and changing either
 * setting changes every later conversion in both directions. Negative values mean no program: they
 * format as an empty string, and a blank string parses to -1. The other helpers repack byte-wise
 * banks, clamp program arithmetic and pick the next number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cantabile.Core;

internal static class ProgramNumberConverter
{
    public static int ProgramNumberOffset = 1;
    public static ProgramNumberFormat NumberFormat = ProgramNumberFormat.SeparateBanks;

    /// <summary>
    /// Blank input succeeds with value -1, because ParseProgramNumber returns -1 rather than
    /// throwing; any parse failure gives false with value 0.
    /// </summary>
    public static bool TryParseProgramNumber(string strValue, out int value)
    {
        try
        {
            value = ParseProgramNumber(strValue);
            return true;
        }
        catch
        {
            value = 0;
            return false;
        }
    }

    public static int ParseProgramNumber(string strValue)
    {
        try
        {
            //  Empty string is not valid input
            if (string.IsNullOrWhiteSpace(strValue))
                return -1;

            // One part is a program, two are bank.program, and three are two bank bytes and a
            // program; more than three parts are rejected.
            string[] parts = strValue.Split('.');
            if (parts.Length < 1 || parts.Length > 3)
                throw new FormatException("Invalid program number");

            // Convert the components
            int lsb = 0;
            int msb = 0;
            if (parts.Length == 1)
            {
                lsb = int.Parse(parts[0]);
            }
            else if (parts.Length == 2)
            {
                msb = int.Parse(parts[0]);
                lsb = int.Parse(parts[1]);
            }
            else if (parts.Length == 3)
            {
                // Each bank byte must be 0..127, and the first goes above the second, so "1.2.3"
                // gives msb (1 << 7) | 2 = 130.
                int lmsb = int.Parse(parts[0]);
                int hmsb = int.Parse(parts[1]);
                if (lmsb < 0 || lmsb > 127 || hmsb < 0 || hmsb > 127)
                    throw new FormatException();

                msb = (lmsb << 7) | hmsb;
                lsb = int.Parse(parts[2]);
            }

            // Adjust for program base
            lsb -= ProgramNumberOffset;
            // Out-of-range programs carry into the bank. With offset 1, "129" gives lsb 128, so
            // msb becomes 1, lsb 0 and the result 128. "0" gives lsb -1, which borrows msb -1 and
            // then fails the range check.
            if (lsb < 0 || lsb > 127)
            {
                msb += (lsb >> 7);
                lsb &= 0x7F;
            }

            // Check ranges
            if (msb < 0 || msb > 16383)
                throw new FormatException();

            // Example: "2.10" gives msb 2 and lsb 9, so (2 << 7) + 9 = 265.
            return (msb << 7) + lsb;
        }
        catch
        {
            // Every failure, including the FormatExceptions thrown above and int.Parse errors, is
            // rethrown as one FormatException with the same message.
            throw new FormatException("Invalid program number");
        }
    }

    public static string FormatProgramNumber(int value)
    {
        // Special cases
        if (value < 0)
            return string.Empty;

        // Format
        if (value >= 0 && value <= 127)
        {
            // Values without a bank show only the program; ZeroPadded gives at least two digits,
            // so 4 shows as "05" with offset 1.
            switch (NumberFormat)
            {
                case ProgramNumberFormat.ZeroPadded:
                    return string.Format("{0:00}", value + ProgramNumberOffset);
                default:
                    return string.Format("{0}", value + ProgramNumberOffset);
            }
        }
        else
        {
            // With banks, 16642 shows as "130.3" in CombinedBanks, "1.2.3" in SeparateBanks and
            // "1.02.03" in ZeroPadded, and each of these parses back to 16642.
            switch (NumberFormat)
            {
                case ProgramNumberFormat.CombinedBanks:
                    return string.Format("{0}.{1}", value >> 7, (value & 0x7F) + ProgramNumberOffset);

                case ProgramNumberFormat.SeparateBanks:
                    return string.Format("{0}.{1}.{2}", value >> 14, (value >> 7) & 0x7F, (value & 0x7F) + ProgramNumberOffset);

                case ProgramNumberFormat.ZeroPadded:
                    return string.Format("{0:0}.{1:00}.{2:00}", value >> 14, (value >> 7) & 0x7F, (value & 0x7F) + ProgramNumberOffset);

                default:
                    return string.Format("{0}", value + ProgramNumberOffset);
            }
        }
    }

    /// <summary>
    /// Repacks a value with the program in bits 0-6 and two bank bytes in bits 8-15 and 16-23 into
    /// the 7-bit layout above, reading a bank byte of 128 as 0. For example, (3 &lt;&lt; 16) | (2
    /// &lt;&lt; 8) | 5 becomes (3 &lt;&lt; 14) | (2 &lt;&lt; 7) | 5 = 49413.
    /// </summary>
    public static int NormalizeBankValue(int program)
    {
        if (program < 0)
            return -1;
        int lsb = program & 0x7F;
        int msb1 = (program >> 8) & 0xFF;
        int msb2 = (program >> 16) & 0xFF;
        if (msb1 == 128)
            msb1 = 0;
        if (msb2 == 128)
            msb2 = 0;
        return (msb2 << 14) | (msb1 << 7) | lsb;
    }

    /// <summary>
    /// Keeps the result between -1 (no program) and 0x3FFFF, so stepping down from 0 stops at -1.
    /// </summary>
    public static int AddClamped(int program, int offset)
    {
        program += offset;
        if (program < -1)
            program = -1;
        if (program > 0x3FFFF)
            program = 0x3FFFF;
        return program;
    }

    /// <summary>
    /// Returns one past the largest existing number, clamped, or 0 when the sequence is empty; {3,
    /// 10} gives 11.
    /// </summary>
    public static int GetNextProgramNumber(IEnumerable<int> programMaps)
    {
        if (programMaps.Any())
        {
            var max = programMaps.Max();
            return AddClamped(max, 1);
        }

        return 0;
    }
}
