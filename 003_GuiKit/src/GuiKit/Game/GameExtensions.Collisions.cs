/*
 * Finds sprite overlaps by brute force, calling TestCollision on pairs and reporting the avoidance
 * vector of each hit.
 */
namespace GuiKit.Game
{
	using GuiKit.Forms;
	using System.Collections.Generic;
	using System.Linq;

	public static partial class GameExtensions
	{
		/// <summary>
		/// Snapshots the sequence, then tests the one sprite against every other entry from last to
		/// first. Index1 is -1 because that sprite has no index of its own here.
		/// </summary>
		static IEnumerable<SpriteCollision> EnumerateCollisions(this IEnumerable<Sprite> sprites, Sprite sprite)
		{
			var list = sprites.ToList();

			for (int i = list.Count; --i >= 0;)
			{
				var other = list[i];
				// Entries equal to the sprite itself are skipped, so it is never tested against
				// itself.
				if (other == sprite)
					continue;

				var col = sprite.TestCollision(other);
				if (col != null)
				{
					yield return new SpriteCollision
					{
						Index1 = -1,
						Sprite1 = sprite,
						Index2 = i,
						Sprite2 = other,
						AvoidanceVector = col.Value,
					};
				}
			}
		}

		/// <summary>
		/// Tests every ordered pair of distinct entries, so a and b are tested both as (a, b) and
		/// as (b, a). The work grows as n².
		/// </summary>
		static IEnumerable<SpriteCollision> AllNaiveGenCollisions(this IEnumerable<Sprite> sprites)
		{
			var outer = sprites.ToList();
			var enm = sprites.ToList();

			for (int i = outer.Count; --i >= 0;)
			{
				var inner = outer[i];
				for (int j = enm.Count; --j >= 0;)
				{
					var other = enm[j];
					if (inner == other)
						continue;

					var col = inner.TestCollision(other);
					if (col != null)
					{
						yield return new SpriteCollision
						{
							Index1 = i,
							Sprite1 = inner,
							Index2 = j,
							Sprite2 = other,
							AvoidanceVector = col.Value,
						};
					}
				}
			}
		}
	}
}
