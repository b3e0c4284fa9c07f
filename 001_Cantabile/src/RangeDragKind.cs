/// <summary>
/// What a drag over the timeline ruler does.
/// </summary>
internal enum RangeDragKind
{
    None,
    Zoom,
    Select,
    Touch,
}
