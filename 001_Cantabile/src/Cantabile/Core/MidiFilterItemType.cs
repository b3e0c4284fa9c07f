/*
 * Kinds of MIDI filter item; the values are implicit, from CCMap as 0 through StickyNote as 22, so
 * inserting or reordering members changes every later number.
 */
namespace Cantabile.Core
{
    public enum MidiFilterItemType
    {
        CCMap,
        VelocityCurve,
        ChannelMap,
        Transpose,
        ParameterAutomation,
        NoteAsController,
        Split,
        ChannelSelect,
        SuppressEvents,
        ButtonBank,
        KeyRange,
        VelocityGate,
        PitchedVelocityRamp,
        CCLatch,
        CCToProgramMap,
        AfterTouchToController,
        HuiSwitchDecoder,
        ProgramMap,
        Sostenuto,
        SysexEncoder,
        SysexDecoder,
        KeyRangeToNote,
        StickyNote,
    }
}
