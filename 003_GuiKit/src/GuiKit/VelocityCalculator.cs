using System.Collections.Generic;
using System.Diagnostics;

namespace GuiKit
{
	/// <summary>
	/// Estimates the speed of a dragged pointer from its recent positions, in units per frame
	/// (1/60 second). Only the last 100 ms count, so a pointer held still before release has no
	/// velocity.
	/// </summary>
	public class VelocityCalculator
	{
		const double Window = 0.1;

		struct Sample
		{
			public double Time;
			public Vector Position;
		}

		readonly List<Sample> samples = new List<Sample>();

		static double Now
		{
			get { return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency; }
		}

		public void Reset()
		{
			samples.Clear();
		}

		public void Update(Vector position)
		{
			var now = Now;
			samples.Add(new Sample { Time = now, Position = position });
			while (samples.Count > 2 && now - samples[0].Time > Window)
				samples.RemoveAt(0);
		}

		public Vector Velocity
		{
			get
			{
				if (samples.Count < 2)
					return Vector.Zero;
				var last = samples[samples.Count - 1];
				if (Now - last.Time > Window)
					return Vector.Zero;
				var first = samples[0];
				var dt = last.Time - first.Time;
				if (dt <= 0)
					return Vector.Zero;
				var frames = dt * 60.0;
				return new Vector((last.Position.X - first.Position.X) / frames, (last.Position.Y - first.Position.Y) / frames);
			}
		}

		public double HorizontalVelocity
		{
			get { return Velocity.X; }
		}

		public double VerticalVelocity
		{
			get { return Velocity.Y; }
		}
	}
}
