using System;

/// <summary>
/// A list panel that remembers, per row type, which child view ID last had the focus.
/// </summary>
public interface IListPanel
{
    int RestoreFocusId(Type rowType);

    void SaveFocusId(Type rowType, int id);
}
