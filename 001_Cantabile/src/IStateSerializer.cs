/// <summary>
/// Converts state snapshots on export and import, when a plain clone is not enough.
/// </summary>
internal interface IStateSerializer<TState>
{
    TState ExportState(TState state);
    TState ImportState(TState state);
}
