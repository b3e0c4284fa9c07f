namespace GuiKit.Composited
{
	/// <summary>
	/// A superview that takes over the dragging of a draggable subview (a list dragging its rows).
	/// </summary>
	public interface IDragContainer
	{
		/// <summary>
		/// The point is in the coordinates of the view being dragged.
		/// </summary>
		void StartDrag(View view, int pointerId, Vector pt);
	}
}
