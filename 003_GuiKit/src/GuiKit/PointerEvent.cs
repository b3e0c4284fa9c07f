namespace GuiKit
{
	/// <summary>
	/// A pointer notification routed through the composited view tree. Primary is the left mouse
	/// button or a touch, Alt the right button. The aliases name the same events; Enter, Exit,
	/// Lost, CaptureLost, TouchDown and MiddleDown are never raised by the host.
	/// </summary>
	public enum PointerEvent
	{
		/// <summary>Pointer moved with nothing pressed, or while not tracked.</summary>
		Over,
		Move = Over,

		PrimaryDown,
		Down = PrimaryDown,
		Pressed = PrimaryDown,
		DownClick = PrimaryDown,
		Begin = PrimaryDown,

		PrimaryUp,
		Up = PrimaryUp,
		Released = PrimaryUp,
		End = PrimaryUp,
		SINGLE_CLICK = PrimaryUp,

		PrimaryDouble,
		DoubleClick = PrimaryDouble,
		ButtonDoubleClick = PrimaryDouble,

		AltDown,
		AltUp,
		AltDouble,

		/// <summary>Pointer moved while tracked or captured.</summary>
		Drag,

		/// <summary>The tracking of this pointer ended without an Up.</summary>
		Cancel,
		Cancelled = Cancel,

		/// <summary>Pointer held still after going down.</summary>
		TapHold,

		/// <summary>Pointer held still after dragging.</summary>
		DragHold,

		/// <summary>A touch released after a hold: stands for a right click.</summary>
		LongTap,
		LongPress = LongTap,

		Enter,
		Exit,
		Lost,
		CaptureLost,
		TouchDown,
		MiddleDown,
	}
}
