/*
 * Parses, formats and clamps 14-bit values from 0 to 16383, written either as one number or as two
 * 7-bit parts separated by a dot.
 */
using Cantabile.Core;
using System;

static class RpnCodec
{
    // The current RPN format to use
    public static RpnFormat Format;

    // Try to parse an RPN string
    public static bool TryParseRpn(string str, out int rpn)
    {
        // Any failure, null input included, yields false with rpn set to 0.
        try
        {
            rpn = RpnCodec.ParseRpn(str);
            return true;
        }
        catch
        {
            rpn = 0;
            return false;
        }
    }

    // Parse an RPN string
    public static int ParseRpn(string str)
    {
        try
        {
            string[] rpnParts = str.Split('.');
            if (rpnParts.Length < 1 || rpnParts.Length > 2)
                throw new FormatException();

            int iRpn = 0;

            if (rpnParts.Length == 1)
            {
                iRpn = int.Parse(rpnParts[0]);
            }
            else if (rpnParts.Length == 2)
            {
                // Get values
                int msb = int.Parse(rpnParts[0]);
                int lsb = int.Parse(rpnParts[1]);

                if (msb < 0 || msb > 127 || lsb < 0 || lsb > 127)
                    throw new FormatException();

                // Example: "3.5" gives (3 << 7) | 5 = 389.
                iRpn = (msb << 7) | lsb;
            }

            // Also bounds the single-number form.
            if (iRpn < 0 || iRpn > 16383)
                throw new FormatException();

            return iRpn;
        }
        catch
        {
            // Every error, including overflow in int.Parse, is rethrown as a FormatException with
            // a translated message.
            throw new FormatException(Localizer.Translate(ResourceStrings.byg(-1339224166)));
        }
    }

    // Format an RPN value
    public static string FormatRpn(int value)
    {
        // Both split formats show value >> 7 and value & 0x7F, so 389 shows as parts 3 and 5; only
        // their format strings differ.
        switch (RpnCodec.Format)
        {
            case RpnFormat.Separate:
                return string.Format(ResourceStrings.byg(-1339224461), value >> 7, value & 0x7F);

            case RpnFormat.ZeroPadded:
                return string.Format(ResourceStrings.byg(-1339224138), value >> 7, value & 0x7F);

            default:
                return string.Format(ResourceStrings.byg(-1339224503), value);
        }
    }

    // Add a value to an RPN value and clamp it.
    public static int ClampRpnValue(int id, int changeBy)
    {
        // Example: 16380 with changeBy 10 gives 16383; 2 with changeBy -5 gives 0.
        id = id + changeBy;
        if (id < 0)
            id = 0;
        if (id > 16383)
            id = 16383;
        return id;
    }
}
