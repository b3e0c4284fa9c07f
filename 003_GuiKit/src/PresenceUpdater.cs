/*
 * Moves mouse or focus presence through superview chains when the tracked view changes: the
 * previous view and its ancestors outside the new view's chain become Absent, the new view becomes
 * Present, and each of its ancestors becomes PresentInSubview.
 */
using GuiKit;
using View = GuiKit.Composited.View;

static class PresenceUpdater
{
    public static void UpdatePresence (View current, View previous)
    {
        // Returns early when the view is unchanged, including when both are null.
        if (previous == current)
            return;

        var oldView = previous;
        // Stops at the first ancestor that also contains current, since the loop below sets that
        // ancestor and those above it to PresentInSubview.
        for (; oldView != null && !oldView.IsSuperviewOf (current); oldView = oldView.Superview) {
            oldView.SetMousePresence (Presence.Absent);
        }
        if (current != null) {
            var newView = current;
            newView.SetMousePresence (Presence.Present);
            newView = newView.Superview;
            for (; newView != null; newView = newView.Superview) {
                newView.SetMousePresence (Presence.PresentInSubview);
            }
        }
    }

    public static void UpdateFocusPresence (View current, View previous)
    {
        if (previous == current)
            return;

        var oldView = previous;
        for (; oldView != null && !oldView.IsSuperviewOf (current); oldView = oldView.Superview) {
            oldView.FocusPresence = Presence.Absent;
        }
        if (current != null) {
            var newView = current;
            newView.FocusPresence = Presence.Present;
            newView = newView.Superview;
            for (; newView != null; newView = newView.Superview) {
                newView.FocusPresence = Presence.PresentInSubview;
            }

            current.NotifyFocusToSuperview ();
        }
    }
}
