/*
 * Scrolls a list view so the item at a given index appears as the chosen AutoScrollBehaviour asks.
 * A negative index leaves the view untouched.
 */
using System;
using Cantabile;
using GuiKit;
using GuiKit.Composited;
public static class AutoScrollHelper
{
    public static void ScrollToBehaviour(AutoScrollBehaviour behaviour, ListView listView, int index)
    {
        if (index < 0)
        {
            return;
        }
        switch (behaviour)
        {
        case AutoScrollBehaviour.NearTop:
            // Scrolls to the item two rows above the target, so up to two earlier items stay in
            // view above it. For example, index 5 scrolls to item 3, and index 1 is clamped to
            // item 0.
            listView.ScrollToItem(Math.Max(index - 2, 0));
            return;
        case AutoScrollBehaviour.NearMiddle:
            listView.ScrollItemTo(index, Gravity.Center, listView.Bounds.Center.Y);
            return;
        case AutoScrollBehaviour.AwayFromEdges:
            // Keeps the item on screen with a 44.0 margin from the edges, where Visible below uses
            // no margin.
            listView.EnsureItemVisible(index, 44.0);
            return;
        case AutoScrollBehaviour.Visible:
            listView.EnsureItemVisible(index, 0.0);
            return;
        default:
            return;
        }
    }
}
