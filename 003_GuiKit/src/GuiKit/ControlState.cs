using System;

namespace GuiKit
{
	/// <summary>
	/// Visual state bits of a view, matched by <see cref="StyleSelector{T}"/>. Normal is no bit.
	/// The upper-case and State* names are aliases.
	/// </summary>
	[Flags]
	public enum ControlState
	{
		Normal = 0,

		Pressed = 1 << 0,
		PRESSED = Pressed,
		MouseDown = Pressed,
		MOUSE_DOWN = Pressed,

		Selected = 1 << 1,
		SELECTED = Selected,
		StateSelected = Selected,

		Checked = 1 << 2,
		CHECKED = Checked,
		StateChecked = Checked,
		StateOn = Checked,

		/// <summary>The view has keyboard focus.</summary>
		Focused = 1 << 3,
		FOCUSED = Focused,
		StateFocused = Focused,

		/// <summary>A subview has keyboard focus.</summary>
		ContainsFocus = 1 << 4,
		SELECTED_WITH_CHILD = ContainsFocus,

		/// <summary>The view is the remembered focus of its local focus container.</summary>
		LocalFocus = 1 << 5,

		/// <summary>The list or container holding the view has focus.</summary>
		ContainerFocused = 1 << 6,
		Active = ContainerFocused,

		Disabled = 1 << 7,
		DISABLED = Disabled,

		/// <summary>The view is the current (keyboard cursor) item of a list.</summary>
		CurrentItem = 1 << 8,
		HighlightedRow = CurrentItem,

		/// <summary>Focus is inside the list item that holds the view.</summary>
		ItemFocused = 1 << 9,

		/// <summary>The mouse is over the view.</summary>
		Hover = 1 << 10,
		MouseOver = Hover,
		Hot = Hover,
		HoverRow = Hover,
		Highlighted = Hover,
		StateActivated = Hover,

		Inactive = 1 << 11,

		Editing = 1 << 12,
	}
}
