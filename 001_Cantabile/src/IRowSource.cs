/// <summary>
/// Source of the dots of the beat indicator: how many there are and which one is active (-1 for
/// none).
/// </summary>
public interface IRowSource
{
    int GetRowCount();

    // The active row, or -1
    int GetActiveRow();
}
