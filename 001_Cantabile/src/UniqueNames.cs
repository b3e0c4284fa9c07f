/*
 * Returns the name if the caller's test accepts it, otherwise tries numbered variants of its base
 * name until one passes.
 */
using System;
using GuiKit;
using GuiKit.Forms;

internal static class UniqueNames
{
    public static string GenerateUnique(string name, Func<string, bool> isAvailable)
    {
        if (isAvailable(name))
            return name;

        int number;
        // The trailing digits and spaces are stripped and counting resumes one past that number,
        // e.g. Track 3 tries 4, then 5, and so on; without digits counting starts at 2.
        string baseName = SplitTrailingNumber(name, out number);
        number++;
        do
        {
            name = string.Format(StringTable2.cca(-1952068751), baseName, number++);
        } while (!isAvailable(name));

        return name;
    }

    private static string SplitTrailingNumber(string name, out int number)
    {
        number = 1;
        if (string.IsNullOrWhiteSpace(name))
            return null;

        int length = name.Length;
        while (length > 0 && char.IsDigit(name[length - 1]))
            length--;

        // A run of digits too long for int fails to parse and resets the number to 1, yet the
        // digits are still dropped from the base name.
        if (!int.TryParse(name.Substring(length), out number))
            number = 1;

        while (length > 0 && name[length - 1] == ' ')
            length--;

        return name.Substring(0, length);
    }
}
