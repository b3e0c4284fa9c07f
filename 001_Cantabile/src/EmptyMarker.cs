/// <summary>
/// Declares an internal sealed class with no members and no state.
/// </summary>
internal sealed class EmptyMarker
{
}
