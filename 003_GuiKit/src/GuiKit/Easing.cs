/*
 * Easing curves map animation progress t, nominally 0 to 1, to eased progress, and most return 0
 * at t = 0 and 1 at t = 1. Each family has an In form, an Out form that mirrors it, an InOut form
 * that runs In over the first half and Out over the second, and an OutIn form that does the
 * reverse. Each half is squeezed into 0–0.5 or 0.5–1 by doubling t and halving the result. The
 * elastic curves are built by factories that bind their parameters into a Func. SoftSaturate is a
 * separate limiter for values.
 */
using System;

namespace GuiKit
{
	public static class Easing
	{
		public static double None (double x)
		{
			return x;
		}

		public static double InQuad(double t)
		{
			return t * t;
		}

		public static double OutQuad(double t)
		{
			return -t * (t - 2);
		}

		public static double InOutQuad(double t)
		{
			// Example: t = 0.25 doubles to 0.5 and gives 0.125. t = 0.5 doubles to 1, shifts to 0
			// and gives exactly 0.5, so the two halves meet.
			t *= 2;

			if (t < 1)
				return 0.5 * t * t;

			t -= 1;
			return -0.5 * (t * (t - 2) - 1);
		}

		public static double OutInQuad(double t)
		{
			// The Out half rises quickly to 0.5 at t = 0.5, and the In half then starts slowly
			// from there.
			if (t < 0.5)
				return OutQuad(t * 2) / 2;

			return InQuad((t * 2) - 1) / 2 + 0.5;
		}

		public static double InCubic(double t)
		{
			return t * t * t;
		}

		public static double OutCubic(double t)
		{
			t -= 1;
			return t * t * t + 1;
		}

		public static double InOutCubic(double t)
		{
			t *= 2;

			if (t < 1)
				return 0.5 * t * t * t;

			t -= 2;
			return 0.5 * (t * t * t + 2);
		}

		public static double OutInCubic(double t)
		{
			if (t < 0.5)
				return OutCubic(t * 2) / 2;

			return InCubic(t * 2 - 1) / 2 + 0.5;
		}

		public static double InQuartic(double t)
		{
			return t * t * t * t;
		}

		public static double OutQuartic(double t)
		{
			t -= 1;
			t *= t;
			return 1 - (t * t);
		}

		public static double InOutQuartic(double t)
		{
			t *= 2;
			if (t < 1)
			{
				t *= t;
				return 0.5 * t * t;
			}

			t -= 2;
			t *= t;
			return -0.5 * (t * t - 2);
		}

		public static double OutInQuartic(double t)
		{
			if (t < 0.5)
				return OutQuartic(t * 2) / 2;

			return InQuartic((t * 2) - 1) / 2 + 0.5;
		}

		public static double InQuintic(double t)
		{
			return t * t * t * t * t;
		}

		public static double OutQuintic(double t)
		{
			t -= 1;
			return t * t * t * t * t + 1;
		}

		public static double InOutQuintic(double t)
		{
			t *= 2;
			if (t < 1)
			{
				return 0.5 * t * t * t * t * t;
			}

			t -= 2;
			return 0.5 * (t * t * t * t * t + 2);
		}

		public static double OutInQuintic(double t)
		{
			if (t < 0.5)
				return OutQuintic(t * 2) / 2;
			return InQuintic(t * 2 - 1) / 2 + 0.5;
		}

		public static double InSine(double t)
		{
			return -1 * Math.Cos(t * (Math.PI) / 2) + 1;
		}

		public static double OutSine(double t)
		{
			return Math.Sin(t * (Math.PI) / 2);
		}

		public static double InOutSine(double t)
		{
			return -0.5 * (Math.Cos(Math.PI * t) - 1);
		}

		public static double OutInSine(double t)
		{
			if (t < 0.5)
				return OutSine(t * 2) / 2;
			return InSine(t * 2 - 1) / 2 + 0.5;
		}

		public static double InExpo(double t)
		{
			// t = 0 is special-cased because 2^-10 − 0.001 is not zero. At t = 1 the result is 1 −
			// 0.001 = 0.999.
			if (t == 0)
				return 0;
			return Math.Pow(2, 10 * (t - 1)) - 0.001;
		}

		public static double OutExpo(double t)
		{
			// The 1.001 factor and the t == 1 case together pin the end at 1, while t = 0 gives 0.
			if (t == 1)
				return 1;

			return 1.001 * (-Math.Pow(2, -10 * t) + 1);
		}

		public static double InOutExpo(double t)
		{
			if (t < 0.5)
				return InExpo(t * 2) / 2;
			return OutExpo(t * 2 - 1) / 2 + 0.5;
		}

		public static double OutInExpo(double t)
		{
			if (t < 0.5)
				return OutExpo(t * 2) / 2;
			return InExpo(t * 2 - 1) / 2 + 0.5;
		}

		public static double InCirc(double t)
		{
			// Math.Sqrt returns NaN once t*t exceeds 1, so t must stay within −1..1.
			return 1 - Math.Sqrt(1 - (t * t));
		}

		public static double OutCirc(double t)
		{
			t = 1 - t;
			return Math.Sqrt(1 - (t * t));
		}

		public static double InOutCirc(double t)
		{
			if (t < 0.5)
				return InCirc(t * 2) / 2;
			return OutCirc(t * 2 - 1) / 2 + 0.5;
		}

		public static double OutInCirc(double t)
		{
			if (t < 0.5)
				return OutCirc(t * 2) / 2;
			return InCirc(t * 2 - 1) / 2 + 0.5;
		}

		public static Func<double, double> InElastic(double p = 0.3, double a = 0)
		{
			// Returns a curve with period p and amplitude a bound in. Inside the curve an a below
			// 1, including the default 0, is replaced by 1.
			return (t) => _InElastic(t, p, a);
		}

		public static Func<double, double> OutElastic(double p = 0.3, double a = 0)
		{
			return (t) => _OutElastic(t, p, a);
		}

		public static Func<double, double> InOutElastic(double p = 0.3, double a = 0)
		{
			return (t) => _InOutElastic(t, p, a);
		}

		public static double _InElastic(double t, double p, double a)
		{
			if (t == 0)
				return 0;

			if (t == 1)
				return 1;

			// s shifts the sine's phase. With a forced to 1 it is a quarter period, 0.075 for the
			// default p = 0.3. An a of exactly 1 reaches the same p/4 through the else branch,
			// since asin(1) = π/2.
			double s;
			if (a < 1)
			{
				a = 1; s = p / 4;
			}
			else
			{
				s = p / (2 * Math.PI) * Math.Asin(1 / a);
			}

			// After the shift t runs from −1 to 0, so 2^(10t) grows the oscillation from nearly
			// zero to full amplitude at the end.
			t -= 1;
			return -(a * Math.Pow(2, 10 * t) * Math.Sin((t - s) * (2 * Math.PI) / p));
		}

		public static double _OutElastic(double t, double p, double a)
		{
			// Reflects the In curve through the point (0.5, 0.5).
			return 1 - _InElastic(1 - t, p, a);
		}

		public static double _InOutElastic(double t, double p, double a)
		{
			if (t < 0.5)
				return _InElastic(t * 2, p, a) / 2;
			return _OutElastic(t * 2 - 1, p, a) / 2 + 0.5;
		}

		/// <summary>
		/// Unlike the other elastic forms, this takes t directly instead of returning a Func.
		/// </summary>
		public static double OutInElastic(double t, double p = 0.3, double a = 0)
		{
			if (t < 0.5)
				return _OutElastic(t * 2, p, a) / 2;
			return _InElastic(t * 2 - 1, p, a) / 2 + 0.5;
		}

		public static double InBack(double t, double s = 1.70158)
		{
			// s sets the overshoot. With the default, InBack(0.5) = 0.25 × (1.35079 − 1.70158) ≈
			// −0.088, dipping below zero before rising to 1.
			return t * t * ((s + 1) * t - s);
		}

		public static double OutBack(double t, double s = 1.70158)
		{
			t -= 1;
			return t * t * ((s + 1) * t + s) + 1;
		}

		public static double InOutBack(double t, double s = 1.70158)
		{
			if (t < 0.5)
				return InBack(t * 2, s) / 2;

			return OutBack(t * 2 - 1, s) / 2 + 0.5;
		}

		public static double OutInBack(double t, double s = 1.70158)
		{
			if (t < 0.5)
				return OutBack(t * 2, s) / 2;

			return InBack(t * 2 - 1, s) / 2 + 0.5;
		}

		public static double InBounce(double t)
		{
			// Mirrors OutBounce through (0.5, 0.5), so the bounces come at the start.
			return 1 - OutBounce(1 - t);
		}

		public static double OutBounce(double t)
		{
			// Built from four parabolic arcs split at 1/2.75 ≈ 0.364, 2/2.75 ≈ 0.727 and 2.5/2.75
			// ≈ 0.909. 7.5625 is 2.75², so the first arc reaches exactly 1 at t = 1/2.75. The
			// later arcs dip only to 0.75, 0.9375 and 0.984375, giving shrinking bounces. At t = 1
			// the last arc gives 7.5625 × (0.125/2.75)² + 0.984375 = 1.
			if (t < (1 / 2.75))
			{ return 7.5625 * t * t; }
			if (t < (2 / 2.75))
			{
				t -= (1.5 / 2.75);
				return 7.5625 * t * t + 0.75;
			}
			if (t < (2.5 / 2.75))
			{
				t -= (2.25 / 2.75);
				return 7.5625 * t * t + 0.9375;
			}
			t -= (2.625 / 2.75);
			return 7.5625 * t * t + 0.984375;
		}

		public static double InOutBounce(double t)
		{
			if (t < 0.5)
				return InBounce(t * 2) / 2;
			return OutBounce(t * 2 - 1) / 2 + 0.5;
		}

		public static double OutInBounce(double t)
		{
			if (t < 0.5)
				return OutBounce(t * 2) / 2;
			return InBounce(t * 2 - 1) / 2 + 0.5;
		}

		public static double SoftSaturate(double value, double threshold)
		{
			// Values within ±threshold pass unchanged; beyond it tanh compresses them toward ±1
			// without reaching it. The curve joins at the threshold with slope 1. Example: with
			// threshold 0.8 and value 1.0, the result is 0.8 + 0.2 × tanh(1) ≈ 0.952.
			if (value > threshold)
				return threshold + (1 - threshold) * Math.Tanh((value - threshold) / (1 - threshold));
			if (value < -threshold)
				return -(threshold + (1 - threshold) * Math.Tanh((-value - threshold) / (1 - threshold)));

			return value;
		}
	}
}
