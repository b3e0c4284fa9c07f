/*
 * Reports whether a drawable must redraw when the control state changes; only state-sensitive
 * drawables are asked, and null or other drawables return false.
 */
#region usings
#endregion

namespace GuiKit
{
    public static class IDrawableExtensions
    {
        public static bool DoesNeedRedraw(this IDrawable This, ControlState oldState, ControlState newState)
        {
            if (This == null)
                return false;
            if (This is IStateSensitiveDrawable drawable)
                return drawable.DoesNeedRedraw(oldState, newState);
            return false;
        }
    }
}
