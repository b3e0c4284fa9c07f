using System.Collections.Generic;

/// <summary>
/// A set-list view that SetListEditor works through.
/// </summary>
public interface IListHost
{
    SetListModel GetSetList();
    IEnumerable<int> GetSelectedIndicies();
    int GetInsertLocation();
    void ReloadSong();
    void CheckSetListLock();
}
