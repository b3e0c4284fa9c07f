namespace GuiKit.Composited
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using GuiKit.Composited;

	/// <summary>
	/// A view that lists multiple items.
	/// </summary>
	public partial class ListView : ScrollView, IListLayoutSite, IDragContainer
	{
		sealed partial class MoveSupportAdapter : IListProviderWithMoveSupport
		{
			/// <summary>
			/// Turns moving a set of items to toIndex into single remove-and-insert steps. Each
			/// step's indexes apply to the list as it stands after the previous steps.
			/// </summary>
			IEnumerable<Tuple<int, int>> MapMoves(List<int> moves, int toIndex)
			{
				var final = moves.ToList();

				for (int i = 0; i < final.Count; i++)
				{
					var from = final[i];
					var to = toIndex;

					// We are actually moving things "up" from the second half of the move operation.
					if (to > from)
						to--;

					// Don't do anything-no-op.
					if (from == to) continue;

					yield return Tuple.Create(from, to);

					// Update all of the indexes to what they would be after this move was made.
					for (int j = i; j < final.Count; j++)
					{
						var o = final[j];
						// Items between from and to shift down by one after the earlier item is
						// removed.
						if (o > from && o <= to)
							final[j] = o - 1;
					}

					// When we move from greater to earlier, the next one we move will be +1 greater than it's original place.
					// This is because we inserted before the other ones from last time.
					if (from > to)
						toIndex++;
				}
			}
		}	
	}
}
