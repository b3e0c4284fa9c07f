using System.Collections.Generic;

namespace GuiKit
{
	/// <summary>
	/// A drawable that draws one of several drawables depending on the control state.
	/// </summary>
	public class SelectDrawable : StyleSelector<IDrawable>, IDeviceContextDrawable
	{
		public SelectDrawable(params Option[] entries)
			: base(entries)
		{
		}

		public SelectDrawable(IEnumerable<Option> entries)
			: base(entries)
		{
		}

		/// <summary>
		/// One drawable per state; null leaves that state to the less specific ones. The last
		/// three are the focused variants.
		/// </summary>
		public SelectDrawable(IDrawable normal, IDrawable pressed = null, IDrawable selected = null,
			IDrawable normalAndChecked = null, IDrawable pressedAndChecked = null, IDrawable selectedAndChecked = null,
			IDrawable normalAndFocused = null, IDrawable pressedAndFocused = null, IDrawable selectedAndFocused = null)
		{
			// Most specific first: the first match wins.
			AddIf(ControlState.Selected | ControlState.Focused, selectedAndFocused);
			AddIf(ControlState.Pressed | ControlState.Focused, pressedAndFocused);
			AddIf(ControlState.Selected | ControlState.Checked, selectedAndChecked);
			AddIf(ControlState.Pressed | ControlState.Checked, pressedAndChecked);
			AddIf(ControlState.Pressed, pressed);
			AddIf(ControlState.Selected, selected);
			AddIf(ControlState.Focused, normalAndFocused);
			AddIf(ControlState.Checked, normalAndChecked);
			AddIf(ControlState.Normal, normal);
		}

		void AddIf(ControlState state, IDrawable drawable)
		{
			if (drawable != null)
				Add(state, state, drawable);
		}

		/// <summary>
		/// Images (by resource name) for the normal and the pressed state.
		/// </summary>
		public static SelectDrawable NormalPressed(string normalImage, string pressedImage)
		{
			return new SelectDrawable(
				new ImageDrawable(normalImage, Gravity.Center),
				new ImageDrawable(pressedImage, Gravity.Center));
		}

		public void Draw(DrawingContext ctx, Rectangle r)
		{
			var drawable = Resolve(ctx.DrawableControlState);
			if (drawable != null)
				ctx.DrawDrawableNoStateOverride(drawable, r);
		}
	}
}
