namespace GuiKit
{
	/// <summary>
	/// Where the mouse or the keyboard focus is relative to a view: not in it, on the view itself,
	/// or on one of its subviews.
	/// </summary>
	public enum Presence
	{
		Absent,
		None = Absent,
		NONE = Absent,
		No = Absent,

		Present,
		Self = Present,
		Direct = Present,
		On = Present,

		PresentInSubview,
	}
}
