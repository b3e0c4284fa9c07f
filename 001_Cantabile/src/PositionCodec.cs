/*
 * Converts between a text position of up to three dot-separated parts (bank MSB, bank LSB,
 * program) and a packed int. The int holds the program in bits 0-7, bank LSB in bits 8-15 and bank
 * MSB in bits 16-23. In each byte 128 marks an unset part, and 0x808080, with all three unset, is
 * the Unspecified value. Blank text and the two localized placeholder strings map to Unspecified.
 * Parsing right-aligns the parts, and values above 127 carry into the next higher part in 7-bit
 * steps. TryParsePosition turns any exception from ParsePosition into false with position 0.
 */
using System;

internal static class PositionCodec
{
    const int Unspecified = 0x808080;

    public static bool TryParsePosition(string text, out int position)
    {
        try
        {
            position = ParsePosition(text);
            return true;
        }
        catch
        {
            position = 0;
            return false;
        }
    }

    public static int ParsePosition(string text)
    {
        if (text == Localizer.Localize(StringTable2.cca(-1952083527)) || text == Localizer.Localize(StringTable2.cca(-1952064328)))
            return Unspecified;

        if (string.IsNullOrWhiteSpace(text))
            return Unspecified;

        string[] parts = text.Split('.');
        if (parts.Length > 3)
            throw new FormatException(StringTable2.cca(-1952101887));

        int[] values = new int[3];
        for (int i = 0; i < parts.Length; i++)
        {
            // Parts are right-aligned: for two parts such as "1.5", i=0 fills index 1 and i=1
            // fills index 2, and values[0] stays 0.
            int index = i + 3 - parts.Length;
            if (parts[i] == StringTable2.cca(-1952070251) || parts[i] == string.Empty)
            {
                // An empty part or one equal to the looked-up placeholder is marked -1, which
                // becomes 128 after the range check.
                values[index] = -1;
            }
            else
            {
                int value;
                if (!int.TryParse(parts[i], out value))
                    throw new FormatException(StringTable2.cca(-1952101887));
                values[index] = value;
            }
        }

        // The program part is entered with ProgramNumberConverter's display offset, which is
        // removed here; FormatPosition adds it back.
        if (values[2] >= ProgramNumberConverter.ProgramNumberOffset)
            values[2] -= ProgramNumberConverter.ProgramNumberOffset;

        // Carry example: after the offset is removed, a program of 300 with no bank LSB gives bank
        // LSB 300 >> 7 = 2 and program 300 & 127 = 44.
        if (values[1] <= 0 && values[2] > 127)
        {
            values[1] = values[2] >> 7;
            values[2] &= 127;
        }

        if (values[0] <= 0 && values[1] > 127)
        {
            values[0] = values[1] >> 7;
            values[1] &= 127;
        }

        // After carrying, each part must be -1 or 0..127. Anything else throws, including a bank
        // MSB still above 127, and TryParsePosition reports that as false.
        if (values[0] < -1 || values[0] > 127 || values[1] < -1 || values[1] > 127 || values[2] < -1 || values[2] > 127)
            throw new InvalidOperationException();

        if (values[0] == -1)
            values[0] = 128;
        if (values[1] == -1)
            values[1] = 128;
        if (values[2] == -1)
            values[2] = 128;

        return values[2] | values[1] << 8 | values[0] << 16;
    }

    public static string FormatPosition(int position, bool alternate)
    {
        if (position == Unspecified)
        {
            if (!alternate)
                return Localizer.Localize(StringTable2.cca(-1952083527));
            return Localizer.Localize(StringTable2.cca(-1952064328));
        }

        int program = position & 0xFF;
        int bankLsb = position >> 8 & 0xFF;
        int bankMsb = position >> 16 & 0xFF;

        // When all three parts are set, the bytes are rejoined as MSB<<14 | LSB<<7 | program and
        // formatted as one program number.
        if (bankLsb != 128 && bankMsb != 128 && program != 128)
            return ProgramNumberConverter.FormatProgramNumber(bankMsb << 14 | bankLsb << 7 | program);

        string format = string.Empty;
        if (ProgramNumberConverter.NumberFormat == Cantabile.Core.ProgramNumberFormat.ZeroPadded)
            format = StringTable2.cca(-1952101846);

        string result = string.Format(StringTable2.cca(-1952101667),
            bankMsb == 128 ? StringTable2.cca(-1952070251) : bankMsb.ToString(format),
            bankLsb == 128 ? StringTable2.cca(-1952070251) : bankLsb.ToString(format),
            program == 128 ? StringTable2.cca(-1952070251) : (program + ProgramNumberConverter.ProgramNumberOffset).ToString(format));

        while (result.StartsWith(StringTable2.cca(-1952101681)))
            result = result.Substring(2);

        return result;
    }
}
