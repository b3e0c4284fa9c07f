/*
 * Supplies a color chosen by control state. Entries built from the constructor arguments are
 * handed to the StyleSelector base, and Resolve picks the color for the Normal state when it is
 * read as a plain color, or for the drawing context's current state when a rectangle is filled.
 */
using System.Collections.Generic;
namespace GuiKit
{
    public class SelectColor : StyleSelector<Color>, IColor, IDrawable
    {
        public SelectColor() { }

        public SelectColor(params IEnumerable<Option> entries)
            : base(entries)
        { }

        public SelectColor(Color? normal = null, Color? pressed = null, Color? selected = null,
            Color? @checked = null, Color? focused = null)
        {
            // Only non-null arguments add an entry, in the order pressed, selected, checked,
            // focused, normal. Selected and focused join their flag with ContainerFocused, and
            // pass that same flag set as both arguments.
            if (pressed.HasValue)
                Add(ControlState.Pressed, ControlState.Pressed, pressed.Value);

            if (selected.HasValue)
                Add(ControlState.Selected | ControlState.ContainerFocused,
                    ControlState.Selected | ControlState.ContainerFocused, selected.Value);

            if (@checked.HasValue)
                Add(ControlState.Checked, ControlState.Checked, @checked.Value);
            
            if (focused.HasValue)
                Add(ControlState.Focused | ControlState.ContainerFocused,
                    ControlState.Focused | ControlState.ContainerFocused, focused.Value);

            if (normal.HasValue)
                Add(ControlState.Normal, ControlState.Normal, normal.Value);
        }

        public Color GetColor()
        {
            return Resolve(ControlState.Normal);
        }

        public void Draw(DrawingContext context, Rectangle r)
        {
            context.FillRectangle(r, Resolve(context.DrawableControlState));
        }
    }
}
