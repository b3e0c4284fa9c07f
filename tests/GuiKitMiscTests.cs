/*
 * Covers animation timing, easing curves, atlas packing, sprite collisions and movement, a game
 * view drawn through OpenGL, weak collections and sequence helpers. The timer and game client
 * tests run on the UI thread through Ui.Run and wait by pumping messages with a timeout. The rest
 * call library code directly and check exact values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GuiKit;
using GuiKit.Game;
using GuiKit.Linqy;
using Xunit;

namespace Tests;

// B12 animation timing, B15 OpenGL, atlas and sprite collisions, B16 utilities.
public class GuiKitMiscTests
{
	[Fact]
	public void AnimationTimerTicksRegisteredActionsUntilRevoked() => Ui.Run(() =>
	{
		int ticks = 0;
		Action tick = () => ticks++;
		AnimationTimer.Register(tick);
		Assert.True(Ui.Pump(() => ticks >= 3, 3));
		// After Revoke, 0.15 s of pumping must add no ticks.
		AnimationTimer.Revoke(tick);
		int stopped = ticks;
		Ui.PumpFor(0.15);
		Assert.Equal(stopped, ticks);
		// The constrained elapsed time is capped at one 60 Hz frame.
		Assert.True(AnimationTimer.ElapsedTimeConstrained <= 1.0 / 60.0);
	});

	[Fact]
	public void EasingCurvesRunFromZeroToOne()
	{
		// OutElastic is called because it returns a curve; all six are checked at both ends to six
		// decimals.
		foreach (Func<double, double> ease in new Func<double, double>[] { Easing.InQuad, Easing.OutCubic, Easing.InOutSine, Easing.OutBounce, Easing.InOutExpo, Easing.OutElastic() })
		{
			Assert.Equal(0, ease(0), 6);
			Assert.Equal(1, ease(1), 6);
		}
		// 1 − 0.5² = 0.75 and 0.5³ = 0.125.
		Assert.Equal(0.75, Easing.OutQuad(0.5), 9);
		Assert.Equal(0.125, Easing.InCubic(0.5), 9);
		// Inputs below the threshold come back unchanged; 1.0 maps to 0.8 + 0.2·tanh(1), and
		// negative inputs mirror positive ones.
		Assert.Equal(0.5, Easing.SoftSaturate(0.5, 0.8));
		Assert.Equal(0.8 + 0.2 * Math.Tanh(1), Easing.SoftSaturate(1.0, 0.8), 9);
		Assert.Equal(-Easing.SoftSaturate(3.0, 0.8), Easing.SoftSaturate(-3.0, 0.8));
	}

	[Fact]
	public void AtlasPacksRegionsAndReusesFreedSpace()
	{
		var atlas = new Atlas(64, 64);
		// Four 32×32 regions fill the 64×64 atlas exactly, so not even 1×1 fits afterwards.
		var regions = Enumerable.Range(0, 4).Select(_ => atlas.Alloc(32, 32)).ToList();
		Assert.All(regions, Assert.NotNull);
		for (int i = 0; i < 4; i++)
			for (int j = i + 1; j < 4; j++)
				Assert.False(regions[i].IntersectsWith(regions[j]));
		Assert.Null(atlas.Alloc(1, 1));

		// Two freed neighbours coalesce into room for one wider region.
		regions.Where(r => r.y == 0).ToList().ForEach(atlas.Free);
		var wide = atlas.Alloc(64, 32);
		Assert.NotNull(wide);
		Assert.Equal((0, 0), (wide.x, wide.y));
		// Freeing into an atlas that did not allocate the region throws.
		Assert.Throws<InvalidOperationException>(() => new Atlas(8, 8).Free(regions[1]));
	}

	sealed class Box : Sprite
	{
		/// <summary>
		/// The sprite has no image; its 10×10 outline is relative to Position.
		/// </summary>
		public Box(double x, double y) : base(null) { Position = new Vector(x, y); }
		public override Vector[] GetOutline() => new[] { new Vector(0, 0), new Vector(10, 0), new Vector(10, 10), new Vector(0, 10) };
	}

	[Fact]
	public void SpritesReportCollisionsWithAvoidanceVectors()
	{
		var player = new Box(0, 0);
		var others = new List<Sprite> { new Box(7, 2), new Box(30, 30), player };
		// The box at (7,2) overlaps the player by 3 in x and 8 in y, so the smallest push is 3
		// along x. The box at (30,30) does not touch, and the player's own entry is not reported.
		// Index2 0 is the colliding box's index in the list.
		var hits = others.FindCollisions(player).ToList();
		var hit = Assert.Single(hits);
		Assert.Equal(0, hit.Index2);
		Assert.Equal(3, hit.AvoidanceVector.Length, 9);
		Assert.Equal(0, hit.AvoidanceVector.Y, 9);

		// Moving sprites expire after their lifetime.
		var moving = new List<Box> { new Box(0, 0) { Velocity = new Vector(10, 0), Lifetime = 1 } };
		// 10 units per second for 0.5 s moves the box to x = 5; after a total of 1.1 s it has
		// passed its lifetime of 1 and is removed from the list.
		moving.Update(0.5);
		Assert.Equal(new Vector(5, 0), moving[0].Position);
		moving.Update(0.6);
		Assert.Empty(moving);
	}

	sealed class CountingView : GameView
	{
		/// <summary>
		/// Counts OnDraw calls, so the test can wait for several frames.
		/// </summary>
		public int Draws;
		protected override void OnDraw(DrawingContext ctx)
		{
			base.OnDraw(ctx);
			ctx.FillRectangle(new Rectangle(0, 0, 20, 20), Color.Red);
			Draws++;
		}
	}

	// B15: a game view drawn through OpenGL (GL library stand-in beside the exe, Wine's opengl32, Mesa).
	[Fact]
	public void GameClientRendersFramesThroughOpenGL() => Ui.Run(() =>
	{
		var view = new CountingView { Background = Color.Blue };
		var client = new GameClient { CurrentView = view };
		var window = new Window { ClientSize = new Size(64, 64), Client = client };
		window.Show();
		// Passes once more than two frames have been drawn within 10 s.
		Assert.True(Ui.Pump(() => view.Draws > 2, 10));
		client.CurrentView = null;
		window.Dispose();
	});

	/// <summary>
	/// NoInlining keeps the object's only strong reference in a frame that has returned before the
	/// collection runs.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	static void AddGarbage(WeakValueDictionary<string, object> dict, WeakList<object> list)
	{
		var o = new object();
		dict.Add("gone", o);
		list.Add(o);
	}

	[Fact]
	public void WeakCollectionsDropCollectedItems()
	{
		var kept = new object();
		var dict = new WeakValueDictionary<string, object>();
		var list = new WeakList<object>();
		dict.Add("kept", kept);
		list.Add(kept);
		AddGarbage(dict, list);
		// One blocking collection clears the weak references; no finalizer has to run.
		GC.Collect();
		// Only the entry whose value is still referenced survives the collection.
		Assert.Equal(new[] { "kept" }, dict.All.Select(kv => kv.Key));
		Assert.False(dict.TryGetValue("gone", out _));
		Assert.True(dict.TryGetValue("kept", out var found));
		Assert.Same(kept, found);
		Assert.Equal(new[] { kept }, list.All());
		list.Remove(kept);
		Assert.Empty(list.All());
	}

	[Fact]
	public void LinqyBitsNavigateSequences()
	{
		var items = new[] { "a", "b", "c" };
		// Next and NextOrDefault return the following element, PreviousOrDefault the preceding
		// one; at the ends the OrDefault forms give null while Next throws.
		Assert.Equal("b", items.Next("a"));
		Assert.Null(items.NextOrDefault("c"));
		Assert.Null(items.PreviousOrDefault("a"));
		Assert.Throws<InvalidOperationException>(() => items.Next("c"));
		// MinBy keeps the element with the smallest key, here the 2-letter string.
		Assert.Equal("bb", LinqyBits.MinBy(new[] { "ccc", "bb", "dddd" }, s => s.Length));
		var children = new Dictionary<string, string[]> { ["a"] = new[] { "b", "c" }, ["c"] = new[] { "d" } };
		Func<string, IEnumerable<string>> select = n => children.TryGetValue(n, out var c) ? c : null;
		// Leaves return null children; SelectRecursive gives depth-first preorder a, b, c, d, and
		// the Reverse form gives exactly the reverse.
		Assert.Equal(new[] { "a", "b", "c", "d" }, new[] { "a" }.SelectRecursive(select));
		Assert.Equal(new[] { "d", "c", "b", "a" }, new[] { "a" }.SelectRecursiveReverse(select));
	}
}
