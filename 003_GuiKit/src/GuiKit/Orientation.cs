/*
 * Two layout directions; the extra members are aliases with the same values.
 */
namespace GuiKit
{
	public enum Orientation
	{
		Horizontal,
		Vertical,

		Horz = Horizontal,
		OrientationHorizontal = Horizontal,
		OrientationVertical = Vertical,
		VERTICAL = Vertical,
	}
}
