/*
 * Turns a 16-bit mask into a short label: a single set bit names that item, all 16 bits give the
 * "all" text, and any other mix lists the set bits one-based.
 */
using System.Collections.Generic;

static class BitmaskLabeler
{
    public static string Format(uint grid)
    {
        return Format(grid, Localizer.Localize("Exciter"), Localizer.Localize("Exciter"), Localizer.Localize("Auto Selected Exciter"));
    }
    
    public static string Format(uint grid, string singular, string plural, string all)
    {
        for (int i = 0; i < 16; i++)
        {
            if (grid == (1u << i))
                return string.Format("{0} {1}", singular, i + 1);
        }

        if (grid == 0xFFFF)
            return all;

        var parts = new List<string>();
        // Runs of three or more bits become a range and shorter runs stay as single entries, so
        // 0xB7 (bits 0-2, 4, 5, 7) gives "1-3, #5, #6, #8". Only bits 0 to 15 are read.
        for (int i = 0; i < 16; i++)
        {
            if ((grid & (1u << i)) != 0)
            {
                var start = i;
                while (i < 15 && (grid & (1u << (i + 1))) != 0)
                    i++;
                if (i == start)
                    parts.Add(string.Format("#{0}", i + 1));
                else if (i == start + 1)
                {
                    parts.Add(string.Format("#{0}", start + 1));
                    parts.Add(string.Format("#{0}", start + 2));
                }
                else
                    parts.Add(string.Format("{0}-{1}", start + 1, i + 1));

            }
        }

        return string.Format("{0} {1}", plural, string.Join(", ", parts));
    }
}
