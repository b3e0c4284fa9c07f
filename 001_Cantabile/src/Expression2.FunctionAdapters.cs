/*
 * Wraps fixed-arity delegates so a FunctionTable can store every function with the one signature
 * taking a double array. Each adapter holds its delegate in a field, and Invoke passes the leading
 * array elements to it in order.
 */
using System;

public sealed partial class Expression2
{
	public sealed partial class FunctionTable
	{
		// Adapters from fixed-argument functions to argument arrays
		internal sealed class NoArgAdapter
		{
			public Func<double> function;
			/// <summary>
			/// Ignores the array entirely, so a zero-argument call may pass an empty one.
			/// </summary>
			internal double Invoke(double[] p)
			{
				return function();
			}
		}

		internal sealed class BinaryAdapter
		{
			public Func<double, double, double> function;

			/// <summary>
			/// Elements past the second are ignored, and a shorter array throws
			/// IndexOutOfRangeException.
			/// </summary>
			internal double Invoke(double[] p)
			{
				return function(p[0], p[1]);
			}
		}

		internal sealed class UnaryAdapter
		{
			public Func<double, double> function;
			internal double Invoke(double[] p)
			{
				return function(p[0]);
			}
		}

		internal sealed class TernaryAdapter
		{
			public Func<double, double, double, double> function;
			internal double Invoke(double[] p)
			{
				return function(p[0], p[1], p[2]);
			}
		}

		internal sealed class QuaternaryAdapter
		{
			public Func<double, double, double, double, double>
				function;
			internal double Invoke(double[] p)
			{
				return function(p[0], p[1], p[2], p[3]);
			}
		}
	}
}
