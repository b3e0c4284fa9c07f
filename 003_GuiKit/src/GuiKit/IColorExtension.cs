/*
 * Picks a color for a control state: a SelectColor resolves it per state, while other colors
 * ignore the state.
 */
#region usings
#endregion

namespace GuiKit
{
    public static class IColorExtension
    {
        public static Color Resolve(this IColor This, ControlState state)
        {
            if (This is SelectColor selectColor)
                return selectColor.Resolve(state);
            return This.GetColor();
        }
    }
}
