/*
 * MIDI controller kinds: None is -1, the other message types lie below it, and coarse and fine CC,
 * NRPN and RPN pairs run from 0 up.
 */
namespace Cantabile
{
    public enum ControllerKind
    {
        SongSelect = -5,
        ChannelPressure = -4,
        PitchBend = -3,
        ProgramNumber = -2,
        None = -1,
        CCCoarse = 0,
        CCFine = 1,
        NRPNCoarse = 2,
        NRPNFine = 3,
        RPNCoarse = 4,
        RPNFine = 5,
    }
}
