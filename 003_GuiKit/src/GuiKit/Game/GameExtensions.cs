/*
 * Extension helpers for sprite collections: drawing each sprite, advancing a list by elapsed time
 * and dropping sprites whose Update returns false, and searching pairs for collisions via
 * Sprite.TestCollision. The collision searches are lazy iterators, so they copy their inputs and
 * test only when enumerated, yielding one record per non-null result.
 */
using System.Collections.Generic;
using System.Linq;
namespace GuiKit.Game
{
  public static partial class GameExtensions
  {
    /// <summary>Draws a single sprite.</summary>
    public static void DrawSprite(this DrawingContext ctx, Sprite sprite) { sprite.Draw(ctx); }

    /// <summary>Draws all of a collection of sprites.</summary>
    public static void DrawSprites(this DrawingContext ctx, IEnumerable<Sprite> sprites)
    { foreach (var sprite in sprites) sprite.Draw(ctx); }

    /// <summary>Updates all sprites in the collection, removing any that have expired.</summary>
    public static void Update<T>(this IList<T> sprites, double elapsedTime = 0) where T : Sprite
    {
      // A zero argument means "use the timer's constrained frame time", so an explicit zero step
      // can't be requested.
      if (elapsedTime == 0) elapsedTime = AnimationTimer.ElapsedTimeConstrained;
      // Walking backwards keeps RemoveAt safe: removing index 3 of 5 shifts only index 4, which
      // was already visited.
      for (var index = sprites.Count - 1; index >= 0; --index)
        if (!sprites[index].Update(elapsedTime)) sprites.RemoveAt(index);
    }

    /// <summary>A sprite collision.</summary>
    public class SpriteCollision
    {
      /// <summary>
      /// Index1 is -1 when the record comes from the single-sprite overload.
      /// </summary>
      public int Index1, Index2;
      public Sprite Sprite1, Sprite2;
      public Vector AvoidanceVector;
    }

    public static IEnumerable<SpriteCollision> FindCollisions(this IEnumerable<Sprite> sprites, Sprite sprite)
    {
      // Copied to a list for indexing; Index2 refers to positions in this copy.
      var otherSprites = sprites.ToList();
      for (var index = otherSprites.Count - 1; index >= 0; --index)
      {
        var otherSprite = otherSprites[index];
        // Skips the sprite itself if it is also in the collection.
        if (otherSprite == sprite) continue;
        var avoidanceVector = sprite.TestCollision(otherSprite);
        if (avoidanceVector == null) continue;
        yield return new SpriteCollision
        {
          Index1 = -1, Sprite1 = sprite, Index2 = index, Sprite2 = otherSprite, AvoidanceVector = avoidanceVector.Value,
        };
      }
    }

    /// <summary>
    /// If both arguments hold the same sprites, each pair is tested twice, once per order, and can
    /// yield two records.
    /// </summary>
    public static IEnumerable<SpriteCollision> FindCollisions(this IEnumerable<Sprite> sprites, IEnumerable<Sprite> otherSprites)
    {
      var spriteList = sprites.ToList();
      var otherSpriteList = otherSprites.ToList();
      for (var index = spriteList.Count - 1; index >= 0; --index)
      {
        var sprite = spriteList[index];
        for (var otherIndex = otherSpriteList.Count - 1; otherIndex >= 0; --otherIndex)
        {
          var otherSprite = otherSpriteList[otherIndex];
          if (sprite == otherSprite) continue;
          var avoidanceVector = sprite.TestCollision(otherSprite);
          if (avoidanceVector == null) continue;
          yield return new SpriteCollision
          {
            Index1 = index, Sprite1 = sprite, Index2 = otherIndex, Sprite2 = otherSprite, AvoidanceVector = avoidanceVector.Value,
          };
        }
      }
    }
  }
}
