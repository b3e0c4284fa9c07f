namespace GuiKit
{
	public enum PointerKind
	{
		/// <summary>No pointer: keyboard or menu key.</summary>
		None,
		Unknown = None,
		Menu = None,

		Mouse,
		MouseLeft = Mouse,

		Touch,
		Finger = Touch,

		Pen,
	}
}
