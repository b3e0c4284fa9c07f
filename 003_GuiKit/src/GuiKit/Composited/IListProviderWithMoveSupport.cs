using System.Collections.Generic;

namespace GuiKit.Composited
{
	/// <summary>
	/// A list provider whose items can be reordered by dragging or Ctrl+arrow keys.
	/// </summary>
	public interface IListProviderWithMoveSupport
	{
		bool CanMove(IEnumerable<int> items);
		/// <summary>
		/// May adjust target to the insert position the provider prefers.
		/// </summary>
		bool CanMove(IEnumerable<int> items, ref int target);
		void Move(IEnumerable<int> items, int target);
	}
}
