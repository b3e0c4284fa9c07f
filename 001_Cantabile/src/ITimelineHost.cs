/// <summary>
/// Listener of a TimelineView (TimelineView2): focus position, viewport and selection changes,
/// seeks and scrubbing. The timeline calls the short names.
/// </summary>
public interface ITimelineHost
{
    void OnFocusedPositionChanged();

    void OnViewportChanged();

    void OnSelectionChanged();

    void OnSeek(long position);

    void OnBeginScrub();

    void OnEndScrub();

    void OnCursorChanged() => OnFocusedPositionChanged();

    void Seek(long position) => OnSeek(position);

    void BeginScrub() => OnBeginScrub();

    void EndScrub() => OnEndScrub();
}
