internal sealed partial class SelectionBindingProvider
{
    /// <summary>
    /// Binding point ids. Selection commands come in pairs: the even id is the primary form and
    /// the odd one its alternative, and ExecuteCommand clears the low bit to pick the case.
    /// </summary>
    private enum BindingKind
    {
        SelectSong = 0,
        SelectSongAbsolute = 1,
        SelectLinear = 2,
        SelectLinearWrap = 3,
        AdvPerformance = 4,
        AdvPerformanceWrap = 5,
        RetPerformance = 6,
        RetPerformanceWrap = 7,
        AdvSong = 8,
        AdvSongWrap = 9,
        RetSong = 10,
        RetSongWrap = 11,
        AdvSet = 12,
        AdvSetWrap = 13,
        RetSet = 14,
        RetSetWrap = 15,
        SelectPerformanceLinear = 16,
        SelectPerformanceLinearWrap = 17,
        SelectSongLinear = 18,
        SelectSongLinearWrap = 19,
        SelectPerf = 20,
        SelectPerfAbsolute = 21,
        SelectViewable = 22,
        SelectedSongProgramIndex = 23,
        SelectedPerformanceProgramIndex = 24,
        ProgramName = 25,
        SetListName = 26,
    }
}
