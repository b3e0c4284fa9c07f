using System;

static class UniqueNameGenerator
{
    /// <summary>
    /// Finds an available non-blank name following the pattern of xxx1, xxx2, xxx3 etc...
    /// </summary>
    public static string NextUniqueName(string originalName, Func<string, bool> isAvailable)
    {
        // Get name and number
        int n = originalName.Length;
        while (n > 0 && Char.IsDigit(originalName[n - 1]))
            n--;

        int num = 1;
        // Trailing digits are incremented: "Track3" gives "Track4". Without digits, or if they
        // overflow int, a space is added and counting starts at 2: "Track" gives "Track 2". The
        // loop only ends when isAvailable accepts a name.
        if (n < originalName.Length && int.TryParse(originalName.Substring(n), out num))
        {
            originalName = originalName.Substring(0, n);
        }
        else
        {
            num = 1;
            originalName = originalName + " ";
        }

        // Loop until find an available one
        num++;
        while (true)
        {
            var str = originalName + num.ToString();
            if (isAvailable(str))
                return str;

            num++;
        }
    }
}
