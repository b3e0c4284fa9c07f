namespace GuiKit
{
	/// <summary>
	/// Pointer ids: the mouse always has id <see cref="Mouse"/>; touch contacts have small
	/// positive ids; pen ids are offset by <see cref="PenBase"/>; negative ids mean no pointer.
	/// </summary>
	public static class PointerId
	{
		public const int Mouse = 0x10000000;
		public const int PenBase = 0x20000000;

		public static PointerKind GetPointerKind(int pointerId)
		{
			if (pointerId < 0)
				return PointerKind.None;
			if (pointerId == Mouse)
				return PointerKind.Mouse;
			if (pointerId >= PenBase)
				return PointerKind.Pen;
			return PointerKind.Touch;
		}
	}
}
