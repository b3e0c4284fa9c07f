namespace GuiKit
{
	/// <summary>
	/// Phase of a <see cref="Key"/> notification. The aliases name the same three phases.
	/// </summary>
	public enum KeyEventKind
	{
		Down = 0,
		KeyDown = Down,
		Press = Down,
		Pressed = Down,

		Up = 1,
		KeyUp = Up,
		Release = Up,

		Character = 2,
	}
}
