using System;

namespace GuiKit
{
	/// <summary>
	/// Placement of content in a box: one horizontal and one vertical choice may be combined.
	/// Both edges of an axis together mean fill.
	/// </summary>
	[Flags]
	public enum Gravity
	{
		None = 0,

		Left = 0x01,
		Right = 0x02,
		CenterHorizontal = 0x04,
		FillHorizontal = Left | Right,
		HorizontalMask = 0x0F,

		Top = 0x10,
		Bottom = 0x20,
		CenterVertical = 0x40,
		FillVertical = Top | Bottom,
		VerticalMask = 0xF0,

		Center = CenterHorizontal | CenterVertical,
		Fill = FillHorizontal | FillVertical,

		TopLeft = Top | Left,
		TopCenter = Top | CenterHorizontal,
		TopRight = Top | Right,
		CenterLeft = CenterVertical | Left,
		RightCenter = CenterVertical | Right,
		BottomLeft = Bottom | Left,
		CenterBottom = Bottom | CenterHorizontal,

		// Other names the callers use for the same values.
		LEFT = Left,
		Start = Left,
		East = Right,
		Above = Top,
		TextAlignTop = Top,
		Below = Bottom,
		CenterX = CenterHorizontal,
		CenterH = CenterHorizontal,
		HCenter = CenterHorizontal,
		HorzCenter = CenterHorizontal,
		TextAlignHorizontalCenter = CenterHorizontal,
		Middle = CenterVertical,
		CenterY = CenterVertical,
		CenterV = CenterVertical,
		VCenter = CenterVertical,
		VertCenter = CenterVertical,
		VertCentered = CenterVertical,
		Vertical = FillVertical,
		CenterMiddle = Center,
		Centre = Center,
		CENTER = Center,
		Centered = Center,
		Stretch = Fill,
	}
}
