using System;
using System.Diagnostics;

namespace GuiKit
{
	/// <summary>
	/// Animates a scroll position after a fling: it coasts with friction inside [min, max] and
	/// springs back to the nearest limit when outside it. Update is raised on each animation tick;
	/// read Value and State there.
	/// </summary>
	public class OverscrollAnimation : IDisposable
	{
		// Per-frame friction of a coasting fling, and the speed (pixels per second) it stops at.
		const double Friction = 0.95;
		const double StopSpeed = 10;

		double position, velocity, min, max, scale = 1;
		double lastTime;
		Spring spring;
		Action tick;

		public event Action Update;

		public AnimationState State { get; private set; } = AnimationState.Stopped;

		public double Value
		{
			get { return position * scale; }
		}

		/// <summary>
		/// Starts the animation. Velocity is in pixels per frame (1/60 s) and scale is the number
		/// of position units per pixel; position, min and max are in position units.
		/// </summary>
		public void Init(double position, double velocity, double min, double max, double scale)
		{
			this.scale = scale == 0 ? 1 : scale;
			this.position = position / this.scale;
			this.velocity = velocity * 60;
			this.min = min / this.scale;
			this.max = Math.Max(min, max) / this.scale;
			spring = null;
			lastTime = Now;
			State = AnimationState.Running;
			if (tick == null)
				tick = AnimationTimer.Register(OnTick);
		}

		static double Now
		{
			get { return Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency; }
		}

		void OnTick()
		{
			if (State != AnimationState.Running)
				return;
			var now = Now;
			var dt = Math.Min(now - lastTime, 0.05);
			lastTime = now;
			Step(dt);
			Update?.Invoke();
			if (State != AnimationState.Running)
				Stop();
		}

		void Step(double dt)
		{
			if (spring == null && (position < min || position > max))
			{
				spring = CreateBounceBackSpring();
				spring.CurrentValue = position;
				spring.Velocity = velocity;
				spring.EndValue = position < min ? min : max;
			}
			if (spring != null)
			{
				spring.Advance(dt);
				position = spring.CurrentValue;
				velocity = spring.Velocity;
				if (!spring.ShouldAdvance)
					State = AnimationState.Finished;
				return;
			}
			velocity *= Math.Pow(Friction, dt * 60);
			position += velocity * dt;
			if (Math.Abs(velocity) < StopSpeed && position >= min && position <= max)
				State = AnimationState.Finished;
		}

		void Stop()
		{
			if (tick != null)
			{
				AnimationTimer.Revoke(tick);
				tick = null;
			}
		}

		public void Dispose()
		{
			if (State == AnimationState.Running)
				State = AnimationState.Stopped;
			Stop();
		}

		/// <summary>
		/// A spring that settles without visible overshoot, for returning to a limit.
		/// </summary>
		public static Spring CreateBounceBackSpring()
		{
			return new Spring { Stiffness = 170, Damping = 26, Precision = 0.5 };
		}

		/// <summary>
		/// Rubber-band distance for an overshoot: grows ever slower and never exceeds range.
		/// </summary>
		static double Damp(double overshoot, double range)
		{
			if (range <= 0)
				return 0;
			return Math.Sign(overshoot) * range * (1 - 1 / (Math.Abs(overshoot) * 0.55 / range + 1));
		}

		/// <summary>
		/// Moves from the allowed value towards the wanted one with growing resistance.
		/// </summary>
		public static double Resist(double constrained, double desired, double range)
		{
			return constrained + Damp(desired - constrained, range);
		}

		/// <summary>
		/// A value inside [min, max] is kept; outside it is pulled back with resistance.
		/// </summary>
		public static double Resist(double min, double max, double value, double range)
		{
			if (value < min)
				return min + Damp(value - min, range);
			if (value > max)
				return max + Damp(value - max, range);
			return value;
		}
	}
}
