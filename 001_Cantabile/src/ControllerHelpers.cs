/*
 * Lookups keyed by ControllerKind: a numeric range, a display name, a formatted value string and a
 * maximum value. Each method is a standalone switch and none calls another. The two range methods
 * keep separate tables, so changing a limit in one leaves the other unchanged.
 */
using Cantabile;
using System;

static class ControllerHelpers
{
    /// <summary>
    /// Starts from 0..127 and widens only the fine kinds to 16383 (2^14 - 1). Pitch bend becomes
    /// signed, -8192..8191, so zero sits in the middle. Every kind not listed, None included, keeps
    /// 0..127.
    /// </summary>
    public static void GetControllerRange(ControllerKind controlKind, out int min, out int max)
    {
        min = 0;
        max = 127;

        switch (controlKind)
        {
            case ControllerKind.CCFine:
            case ControllerKind.NRPNFine:
            case ControllerKind.RPNFine:
                max = 16383;
                break;

            case ControllerKind.PitchBend:
                min = -8192;
                max = 8191;
                break;
        }
    }

    /// <summary>
    /// Each listed kind's table string is passed through Localizer before it is returned. The
    /// default case returns its table string without localizing it.
    /// </summary>
    public static string GetControllerName(ControllerKind controllerKind)
    {
        switch (controllerKind)
        {
            case ControllerKind.CCCoarse:
                return Localizer.Localize(StringTable2.cca(-1952077417));
            case ControllerKind.CCFine:
                return Localizer.Localize(StringTable2.cca(-1952077433));
            case ControllerKind.NRPNCoarse:
                return Localizer.Localize(StringTable2.cca(-1952077387));
            case ControllerKind.NRPNFine:
                return Localizer.Localize(StringTable2.cca(-1952077401));
            case ControllerKind.RPNCoarse:
                return Localizer.Localize(StringTable2.cca(-1952076201));
            case ControllerKind.RPNFine:
                return Localizer.Localize(StringTable2.cca(-1952076218));
            case ControllerKind.SongSelect:
                return Localizer.Localize(StringTable2.cca(-1952076169));
            case ControllerKind.ChannelPressure:
                return Localizer.Localize(StringTable2.cca(-1952076191));
            case ControllerKind.PitchBend:
                return Localizer.Localize(StringTable2.cca(-1952076274));
            case ControllerKind.ProgramNumber:
                return Localizer.Localize(StringTable2.cca(-1952076231));
            case ControllerKind.None:
                return Localizer.Localize(StringTable2.cca(-1952064328));
            default:
                return StringTable2.cca(-1952076252);
        }
    }

    /// <summary>
    /// The six CC, NRPN and RPN kinds insert d1 into a format string. The other five listed kinds
    /// ignore d1 and return the same table entries GetControllerName uses, but without localizing
    /// them. Any other kind returns an empty string.
    /// </summary>
    public static string FormatControllerValue(ControllerKind kind, int d1)
    {
        switch (kind)
        {
            case ControllerKind.CCCoarse:
                return String.Format(StringTable2.cca(-1952076065), d1);

            case ControllerKind.CCFine:
                return String.Format(StringTable2.cca(-1952076085), d1);

            case ControllerKind.NRPNCoarse:
                return String.Format(StringTable2.cca(-1952076043), d1);

            case ControllerKind.NRPNFine:
                return String.Format(StringTable2.cca(-1952076061), d1);

            case ControllerKind.RPNCoarse:
                return String.Format(StringTable2.cca(-1952076145), d1);

            case ControllerKind.RPNFine:
                return String.Format(StringTable2.cca(-1952076102), d1);

            case ControllerKind.SongSelect:
                return StringTable2.cca(-1952076169);

            case ControllerKind.ChannelPressure:
                return StringTable2.cca(-1952076191);

            case ControllerKind.PitchBend:
                return StringTable2.cca(-1952076274);

            case ControllerKind.ProgramNumber:
                return StringTable2.cca(-1952076231);

            case ControllerKind.None:
                return StringTable2.cca(-1952064328);
        }

        return String.Empty;
    }

    /// <summary>
    /// CCFine gives 31, and the four NRPN and RPN kinds give 16383. SongSelect, ChannelPressure,
    /// PitchBend, ProgramNumber and None give 0. Anything else falls through to 127; for example,
    /// CCCoarse returns 127.
    /// </summary>
    public static int GetControllerMaxValue(ControllerKind kind)
    {
        switch(kind)
        {
            case ControllerKind.CCFine:
                return 31;
            case ControllerKind.NRPNCoarse:
            case ControllerKind.NRPNFine:
            case ControllerKind.RPNCoarse:
            case ControllerKind.RPNFine:
                return 16383;
            case ControllerKind.SongSelect:
            case ControllerKind.ChannelPressure:
            case ControllerKind.PitchBend:
            case ControllerKind.ProgramNumber:
            case ControllerKind.None:
                return 0;
        }
        return 127;
    }
}
