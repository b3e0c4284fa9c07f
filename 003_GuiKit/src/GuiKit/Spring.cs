using System;

namespace GuiKit
{
	/// <summary>
	/// A damped spring moving CurrentValue towards EndValue; Advance steps it by a time in seconds.
	/// </summary>
	public class Spring
	{
		public double Stiffness = 170;
		public double Damping = 26;
		public double Mass = 1;

		/// <summary>
		/// Distance and speed (per second) under which the spring counts as settled.
		/// </summary>
		public double Precision = 0.1;

		public double CurrentValue { get; set; }

		public double EndValue { get; set; }

		public double Velocity { get; set; }

		public bool ShouldAdvance
		{
			get { return Math.Abs(CurrentValue - EndValue) > Precision || Math.Abs(Velocity) > Precision * 10; }
		}

		public void Advance(double seconds)
		{
			// Small fixed steps keep the integration stable at any frame rate.
			while (seconds > 0)
			{
				var dt = Math.Min(seconds, 1.0 / 240.0);
				var force = -Stiffness * (CurrentValue - EndValue) - Damping * Velocity;
				Velocity += force / Mass * dt;
				CurrentValue += Velocity * dt;
				seconds -= dt;
			}
			if (!ShouldAdvance)
			{
				CurrentValue = EndValue;
				Velocity = 0;
			}
		}
	}
}
