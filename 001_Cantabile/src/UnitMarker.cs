/// <summary>
/// Message data of the remote-control server with no fields: written as an empty JSON object.
/// </summary>
internal sealed class UnitMarker
{
}
