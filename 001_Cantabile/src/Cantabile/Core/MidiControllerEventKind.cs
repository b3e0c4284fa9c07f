namespace Cantabile.Core
{
    /// <summary>
    /// The values are explicit so that stored numbers keep their meaning. 33 is unassigned
    /// between ExecuteShellScript 32 and MmcReset 34, so do not reuse it without care.
    /// </summary>
    public enum MidiControllerEventKind
    {
        None = 0,
        Note = 1,
        Controller = 2,
        ProgramChange = 3,
        PitchBend = 4,
        ChannelPressure = 5,
        NoteOff = 6,
        NoteSwitch = 7,
        ControllerButton = 8,
        ControllerNonEdgeButton = 9,
        ControllerSwitch = 10,
        FineController = 11,
        BankedProgramChange = 12,
        RpnCoarse = 13,
        RpnFine = 14,
        NRpnCoarse = 15,
        NRpnFine = 16,
        MasterVolume = 17,
        MasterBalance = 18,
        MmcBase = 19,
        MmcStop = 20,
        MmcPlay = 21,
        MmcDeferredPlay = 22,
        MmcFastForward = 23,
        MmcRewind = 24,
        MmcRecordPunchIn = 25,
        MmcRecordPunchOut = 26,
        MmcRecordReady = 27,
        MmcPause = 28,
        MmcEject = 29,
        MmcChase = 30,
        ExecuteProgram = 31,
        ExecuteShellScript = 32,
        MmcReset = 34,
        ExecuteExternal = 35,
        SysEx = 36,
        TransportPlay = 37,
        TransportStop = 38,
        TransportPause = 39,
        SongSelect = 40,
        ClockStart = 41,
        ClockContinue = 42,
        ClockStop = 43,
    }
}
