internal abstract partial class ControllerBase
{
    /// <summary>
    /// Binding point ids, as listed by GetBindingPoints. Selection commands come in even/odd
    /// pairs; ids 20 to 23 are the values RefreshState notifies.
    /// </summary>
    private enum BindingId
    {
        SelectByIndex = 0,
        SelectByIndexAlt = 1,
        SelectByProgram = 2,
        SelectByProgramAlt = 3,
        SelectByPosition = 4,
        SelectByPositionAlt = 5,
        SelectByProgramValue = 6,
        SelectByProgramValueAlt = 7,
        SelectNext = 8,
        SelectNextAlt = 9,
        SelectPrevious = 10,
        SelectPreviousAlt = 11,
        SelectFirst = 12,
        SelectFirstAlt = 13,
        SelectLast = 14,
        SelectLastAlt = 15,
        SelectByIndexValue = 16,
        SelectByIndexValueAlt = 17,
        CurrentIndex = 20,
        CurrentPosition = 21,
        CurrentProgram = 22,
        CurrentName = 23,
        RemoveCurrent = 24,
        RefreshCurrent = 25,
    }
}
