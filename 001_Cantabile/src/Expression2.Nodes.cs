/*
 * Defines the expression tree built by the parser and the function tables it is resolved against.
 * Each node evaluates itself, simplifies itself by returning a replacement node, and writes a
 * bracketed debug form. TryGetConstant yields a value only for ConstantNode, which lets parents
 * fold constant children upward. Simplify must run before Evaluate, because FunctionCallNode finds
 * its FunctionEntry in the owning expression's Scopes only while simplifying. FunctionTable keys
 * entries case-insensitively by name and argument count, and ParameterReference feeds the owning
 * expression's current argument array to parameter names.
 */
using System;
using System.Collections.Generic;
using System.IO;

// Lightweight Mathematical Expression Evaluator (mostly specialized for audio)
public sealed partial class Expression2
{
	// Base class of all expression nodes
	private abstract class ExpressionNode
	{
		/// <summary>
		/// The expression passed in supplies the Scopes for name lookup and the argument array read
		/// by parameters.
		/// </summary>
		public abstract double Evaluate(Expression2 expression);
		/// <summary>
		/// Returns the node to use in place of this one, which may be a new constant or a child, so
		/// callers must store the result.
		/// </summary>
		public abstract ExpressionNode Simplify(Expression2 expression);
		public abstract void WriteTo(TextWriter writer);

		/// <summary>
		/// Null means the value is not known until evaluation.
		/// </summary>
		public virtual double? TryGetConstant()
		{
			return null;
		}
	}

	// N-Ary expression evaluator
	private sealed class OperatorChain : ExpressionNode
	{
		/// <summary>
		/// Seed value from the parser: 0 for + and - chains, 1 for * and / chains. Simplify
		/// compares against it but never updates it.
		/// </summary>
		private double _root;
		/// <summary>
		/// Each term pairs an operand with the operation that combines it into the running total;
		/// Evaluate ignores the first term's operation.
		/// </summary>
		private List<ChainTerm> _terms = new List<ChainTerm>();

		public OperatorChain(double root)
		{
			_root = root;
		}

		public void AddTerm(ExpressionNode operand, Func<double, double, double> operation)
		{
			_terms.Add(new ChainTerm
			{
				operand = operand,
				operation = operation
			});
		}

		/// <summary>
		/// Folds every constant term into a local root, whatever its position. For example, x - 3 +
		/// 5 starts at root 0, goes to 0 - 3 = -3 and then -3 + 5 = 2, and leaves x with Add2.
		/// Because the root changed it is put back in front, giving 2 + x. A root is also put back
		/// when the first remaining term subtracts or divides, so 2/x keeps 2 first.
		/// </summary>
		public override ExpressionNode Simplify(Expression2 expression)
		{
			// try to simplify all terms
			double root = _root;
			for (int i = 0; i < _terms.Count; i++)
			{
				// Try to optimize this term
				_terms[i].operand = _terms[i].operand.Simplify(expression);

				// Try to fold a constant term
				double? result = _terms[i].operand.TryGetConstant();
				if (result.HasValue)
				{
					root = _terms[i].operation(root, result.Value);
					_terms.RemoveAt(i);
					// Steps back so the term that slid into slot i is still visited.
					i--;
				}
			}

			// Simplify if fully evaluated
			if (_terms.Count == 0)
			{
				// Every operand was constant, so the chain reduces to the folded value.
				return new ConstantNode(root);
			}

			// Multiplied by zero
			if (root == 0 && _terms[0].operation == Multiply2)
			{
				// A zero root followed by a multiply makes the whole product zero, so the
				// remaining terms are dropped.
				return new ConstantNode(0);
			}

			// Have a root value left?
			if (root != _root || (_terms[0].operation != Add2 && _terms[0].operation != Multiply2))
			{
				// Add at root position
				_terms.Insert(0, new ChainTerm { operand = new ConstantNode(root) });
			}

			// Only one term left
			if (_terms.Count == 1)
			{
				// A lone term remains only when no root was inserted, meaning the root is still
				// the seed and the term adds or multiplies; the operand alone then has the chain's
				// value.
				return _terms[0].operand;
			}

			// Keep compound expression
			return this;
		}

		/// <summary>
		/// Starts from the first operand rather than the root, which is why Simplify keeps the root
		/// as the first term when it matters; terms combine strictly left to right.
		/// </summary>
		public override double Evaluate(Expression2 expression)
		{
			// Start with first term
			double accumulate = _terms[0].operand.Evaluate(expression);

			// Iterate remaining terms
			for (int i = 1; i < _terms.Count; i++)
			{
				accumulate = _terms[i].operation(accumulate, _terms[i].operand.Evaluate(expression));
			}
			return accumulate;
		}

		public override void WriteTo(TextWriter writer)
		{
			writer.Write("[");
			for (int i = 0; i < _terms.Count; i++)
			{
				if (i != 0)
				{
					writer.Write("{0}", GetOperatorName(_terms[i].operation));
				}
				_terms[i].operand.WriteTo(writer);
			}
			writer.Write("]");
		}

		/// <summary>
		/// Delegates built from the same static method compare equal, so the parser's operations
		/// are recognised; anything else prints "?".
		/// </summary>
		public static string GetOperatorName(Func<double, double, double> op)
		{
			if (op == Expression2.Add2) return "+";
			if (op == Expression2.Subtract2) return "-";
			if (op == Expression2.Multiply2) return "*";
			if (op == Expression2.Divide2) return "/";
			if (op == Expression2.Equal) return "==";
			if (op == Expression2.NotEqual) return "!=";
			if (op == Expression2.LessThan) return "<";
			if (op == Expression2.GreaterOrEqual) return ">=";
			if (op == Expression2.LessOrEqual) return "<=";
			if (op == Expression2.GreaterThan) return ">";
			return "?";
		}

		internal sealed class ChainTerm
		{
			public ExpressionNode operand;
			public Func<double, double, double> operation;
		}
	}

	// Literal constant
	private sealed class ConstantNode : ExpressionNode
	{
		private double _value;
		public ConstantNode(double value)
		{
			_value = value;
		}

		public override double Evaluate(Expression2 expression)
		{
			return _value;
		}

		public override ExpressionNode Simplify(Expression2 expression)
		{
			return this;
		}

		public override void WriteTo(TextWriter writer)
		{
			// Invariant culture keeps the decimal separator as '.' whatever the thread culture is.
			writer.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", _value));
		}
		public override double? TryGetConstant()
		{
			return _value;
		}

		/// <summary>
		/// Mutates in place; the parser uses it to fold a leading minus into a literal instead of
		/// adding a node.
		/// </summary>
		public void Negate()
		{
			_value = -_value;
		}
	}

	// Unary expression
	private sealed class UnaryOperatorNode : ExpressionNode
	{
		private ExpressionNode _arg;
		private Func<double, double> _operation;
		public UnaryOperatorNode(ExpressionNode arg, Func<double, double> operation)
		{
			_arg = arg;
			_operation = operation;
		}

		public override double Evaluate(Expression2 expression)
		{
			return _operation(_arg.Evaluate(expression));
		}

		/// <summary>
		/// Simplifies the argument but keeps this node even when the argument is constant, so the
		/// operation runs on every evaluation.
		/// </summary>
		public override ExpressionNode Simplify(Expression2 expression)
		{
			_arg = _arg.Simplify(expression);
			return this;
		}

		public override void WriteTo(TextWriter writer)
		{
			writer.Write("{0}", GetOperatorName(_operation));
			_arg.WriteTo(writer);
			writer.Write(")");
		}

		private static string GetOperatorName(Func<double, double> op)
		{
			if (op == Negate) return "-";
			if (op == LogicalNot2) return "!";
			return "?";
		}

		public static double Negate(double v)
		{
			return -v;
		}

		/// <summary>
		/// Returns 1 for zero or NaN and 0 otherwise, matching the truth rule of the logical nodes.
		/// </summary>
		public static double LogicalNot2(double v)
		{
			return True(v) ? 0 : 1;
		}
	}

	// Table of named functions, keyed by name and parameter count
	public sealed partial class FunctionTable
	{
		/// <summary>
		/// When set, FunctionCallNode.Simplify may call this table's functions early if all their
		/// arguments are constant.
		/// </summary>
		private bool _isFallback;
		/// <summary>
		/// Keys take the form name(count), so "Log(1)" and "Log(2)" are separate overloads, while
		/// "log" and "Log" map to the same entry.
		/// </summary>
		private Dictionary<string, FunctionEntry> _functions = new Dictionary<string, FunctionEntry>(StringComparer.OrdinalIgnoreCase);

		public FunctionTable()
		{
		}

		// Get whether the functions in this table may be evaluated while simplifying
		public bool IsFallback()
		{
			return _isFallback;
		}

		public void SetFallback(bool value)
		{
			_isFallback = value;
		}

		// Add a custom function
		public FunctionEntry Register(string name, int parameterCount, Func<double[], double> body)
		{
			var fn = new FunctionEntry
			{
				name = name,
				parameterCount = parameterCount,
				body = body,
			};
			// Indexer assignment replaces any earlier entry with the same name and count instead
			// of throwing.
			_functions[$"{name}({parameterCount})"] = fn;
			return fn;
		}

		/// <summary>
		/// Exposes another expression as a function whose body evaluates it with the call's
		/// arguments, under the expression's own name and parameter count. It requires the name
		/// that DefineSignature sets.
		/// </summary>
		public void RegisterExpression(Expression2 expression)
		{
			if (string.IsNullOrEmpty(expression.GetName()))
			{
				throw new ArgumentException("Expression must be named");
			}

			// Add function that evaluates the expression with its arguments
			var fn = Register(expression.GetName(), expression.GetParameterCount(), expression.Evaluate);

			// Link the expression in this function
			fn.expression = expression;
		}

		// Add a overloaded function with 0 args
		public void Register(string name, Func<double> function)
		{
			// The adapter object holds the delegate, and its Invoke becomes the stored body.
			var fn = new NoArgAdapter() { function = function };
			Register(name, 0, fn.Invoke);
		}

		// Add a overloaded function with 1 args
		public void Register(string name, Func<double, double> function)
		{
			var fn = new UnaryAdapter() { function = function };
			Register(name, 1, fn.Invoke);
		}

		// Add a overloaded function with 2 args
		public void Register(string name, Func<double, double, double> function)
		{
			var fn = new BinaryAdapter() { function = function };
			Register(name, 2, fn.Invoke);
		}

		// Add a overloaded function with 3 args
		public void Register(string name, Func<double, double, double, double> function)
		{
			var fn = new TernaryAdapter() { function = function };
			Register(name, 3, fn.Invoke);
		}

		// Add a overloaded function with 4 args
		public void Register(string name, Func<double, double, double, double, double> function)
		{
			var fn = new QuaternaryAdapter() { function = function };
			Register(name, 4, fn.Invoke);
		}

		public FunctionEntry Find(string name, int parameterCount)
		{
			FunctionEntry fn;
			// Returns null rather than throwing when no entry has that exact name and count.
			if (_functions.TryGetValue($"{name}({parameterCount})", out fn))
			{
				return fn;
			}
			return null;
		}
	}


	// Ternary
	private sealed class ConditionalNode : ExpressionNode
	{
		private ExpressionNode _test;
		private ExpressionNode _vtrue;
		private ExpressionNode _vfalse;

		public ConditionalNode(ExpressionNode test, ExpressionNode vtrue, ExpressionNode vfalse)
		{
			_test = test;
			_vtrue = vtrue;
			_vfalse = vfalse;
		}

		/// <summary>
		/// Evaluates only the chosen branch; a NaN test counts as false.
		/// </summary>
		public override double Evaluate(Expression2 expression)
		{
			double test = _test.Evaluate(expression);
			if (True(test))
			{
				return _vtrue.Evaluate(expression);
			}
			else
			{
				return _vfalse.Evaluate(expression);
			}
		}

		public override ExpressionNode Simplify(Expression2 expression)
		{
			_test = _test.Simplify(expression);
			_vtrue = _vtrue.Simplify(expression);
			_vfalse = _vfalse.Simplify(expression);

			// A constant test replaces the node with the branch it selects, e.g. 1 ? a : b
			// simplifies to a.
			var literalTest = _test.TryGetConstant();
			if (literalTest!=null)
			{
				if (True(literalTest.Value))
				{
					return _vtrue;
				}
				else
				{
					return _vfalse;
				}
			}

			return this;
		}

		public override void WriteTo(TextWriter writer)
		{
			writer.Write("[");
			_test.WriteTo(writer);
			writer.Write("?");
			_vtrue.WriteTo(writer);
			writer.Write(":");
			_vfalse.WriteTo(writer);
			writer.Write("]");
		}
	}

	// Named function call
	private sealed class FunctionCallNode : ExpressionNode
	{
		private string _name;
		private ExpressionNode[] _params;
		/// <summary>
		/// Reused on every Evaluate and during folding, so each body call receives this same array.
		/// </summary>
		private double[] _paramValues;
		/// <summary>
		/// Set by Simplify and used by Evaluate without a check, so this node cannot be evaluated
		/// before it is simplified.
		/// </summary>
		private FunctionEntry _func;

		public FunctionCallNode(string name, ExpressionNode[] parameters)
		{
			// Plain identifiers arrive with no arguments, making variables zero-argument calls;
			// null is treated the same way.
			if (parameters == null)
			{
				parameters = new ExpressionNode[0];
			}
			_name = name;
			_params = parameters;
			_paramValues = new double[parameters.Length];
		}

		public override double Evaluate(Expression2 expression)
		{
			for (int i = 0; i < _params.Length; i++)
			{
				_paramValues[i] = _params[i].Evaluate(expression);
			}
			return _func.body(_paramValues);
		}

		public override ExpressionNode Simplify(Expression2 expression)
		{
			// First try and find the function
			_func = null;
			// Scopes are searched in list order and the first table with a matching name and count
			// wins, so a local scope at the front shadows later tables.
			for (int i = 0; i < expression.Scopes.Count; i++)
			{
				_func = expression.Scopes[i].Find(_name, _params.Length);
				if (_func != null)
				{
					break;
				}
			}

			// Throw if not found
			if (_func == null)
			{
				throw new InvalidOperationException(string.Format("Failed to find variable named '{0}'", _name));
			}

			// Check param count
			if (_func.parameterCount != _params.Length)
			{
				throw new InvalidOperationException(string.Format("Variable '{0}' requires {2} arguments but {1} were provided", _name, _params.Length, _func.parameterCount));
			}

			// Simplify passed parameter list
			for (int i = 0; i < _params.Length; i++)
			{
				_params[i] = _params[i].Simplify(expression);
			}

			// Look for a function that may be evaluated now
			FunctionEntry fallback = null;
			// Folding is only done when the first table that defines the name is a fallback table,
			// so the folded entry is the same one found above.
			for (int i = 0; i < expression.Scopes.Count; i++)
			{
				FunctionEntry found = expression.Scopes[i].Find(_name, _params.Length);
				if (found != null)
				{
					if (expression.Scopes[i].IsFallback())
					{
						fallback = found;
					}
					break;
				}
			}

			// Fold to a constant if all arguments are constant
			if (fallback != null)
			{
				// Calls the body now, e.g. Sqrt(4) found first in a fallback table becomes the
				// constant 2; a single non-constant argument keeps the call.
				bool allConstant = true;
				for (int i = 0; i < _params.Length; i++)
				{
					double? value = _params[i].TryGetConstant();
					if (value.HasValue)
					{
						_paramValues[i] = value.Value;
					}
					else
					{
						allConstant = false;
						break;
					}
				}

				if (allConstant)
				{
					return new ConstantNode(fallback.body(_paramValues));
				}
			}

			return this;
		}

		public override void WriteTo(TextWriter writer)
		{
			writer.Write("[{0}(", _name);
			if (_params.Length > 0)
			{
				writer.Write("[");
				for (int i = 0; i < _params.Length; i++)
				{
					if (i > 0)
						writer.Write(",");
					_params[i].WriteTo(writer);
				}
				writer.Write(")");
			}
		}
	}

	// Binary operator (eg: == !=)
	private sealed class BinaryOperatorNode : ExpressionNode
	{
		private ExpressionNode _lhs;
		private ExpressionNode _rhs;
		private Func<double, double, double> _operation;

		public BinaryOperatorNode(ExpressionNode a, ExpressionNode b, Func<double, double, double> operation)
		{
			_lhs = a;
			_rhs = b;
			_operation = operation;
		}

		public override double Evaluate(Expression2 expression)
		{
			return _operation(_lhs.Evaluate(expression), _rhs.Evaluate(expression));
		}

		/// <summary>
		/// Folds only when both sides are constant, e.g. 2 &lt; 3 becomes 1.
		/// </summary>
		public override ExpressionNode Simplify(Expression2 expression)
		{
			_lhs = _lhs.Simplify(expression);
			_rhs = _rhs.Simplify(expression);

			var l = _lhs.TryGetConstant();
			var r = _rhs.TryGetConstant();
			if (l != null && r != null)
			{
				return new ConstantNode(_operation(l.Value, r.Value));
			}

			return this;
		}

		public override void WriteTo(TextWriter writer)
		{
			writer.Write("[");
			_lhs.WriteTo(writer);
			writer.Write("{0}", OperatorChain.GetOperatorName(_operation));
			_rhs.WriteTo(writer);
			writer.Write("]");
		}
	}

	private sealed class LogicalAndNode : ExpressionNode
	{
		private ExpressionNode _lhs;
		private ExpressionNode _rhs;

		public LogicalAndNode(ExpressionNode a, ExpressionNode b)
		{
			_lhs = a;
			_rhs = b;
		}

		public override double Evaluate(Expression2 expression)
		{
			// Short-circuits, so the right side is not evaluated when the left is false; the
			// result is normalised to 1 or 0.
			return True(_lhs.Evaluate(expression)) && True(_rhs.Evaluate(expression)) ? 1 : 0;
		}

		public override ExpressionNode Simplify(Expression2 expression)
		{
			_lhs = _lhs.Simplify(expression);
			_rhs = _rhs.Simplify(expression);

			var l = _lhs.TryGetConstant();
			var r = _rhs.TryGetConstant();
			// One constant false side is enough to fold to 0, which drops the other side even when
			// it is not constant, so its calls never run.
			if (l != null && !Expression2.True(l.Value))
				return new ConstantNode(0);
			if (r != null && !Expression2.True(r.Value))
				return new ConstantNode(0);
			if (l != null && r != null && Expression2.True(l.Value) && Expression2.True(r.Value))
				return new ConstantNode(1);

			return this;
		}

		public override void WriteTo(TextWriter writer)
		{
			writer.Write("[");
			_lhs.WriteTo(writer);
			writer.Write("&&");
			_rhs.WriteTo(writer);
			writer.Write("]");
		}

	}

	private sealed class LogicalOrNode : ExpressionNode
	{
		private ExpressionNode _lhs;
		private ExpressionNode _rhs;

		public LogicalOrNode(ExpressionNode a, ExpressionNode b)
		{
			_lhs = a;
			_rhs = b;
		}

		public override double Evaluate(Expression2 expression)
		{
			return True(_lhs.Evaluate(expression)) || True(_rhs.Evaluate(expression)) ? 1 : 0;
		}

		public override ExpressionNode Simplify(Expression2 expression)
		{
			_lhs = _lhs.Simplify(expression);
			_rhs = _rhs.Simplify(expression);

			var l = _lhs.TryGetConstant();
			var r = _rhs.TryGetConstant();
			// One constant true side folds to 1 regardless of the other; both sides constant and
			// false fold to 0.
			if (l != null && Expression2.True(l.Value))
				return new ConstantNode(1);
			if (r != null && Expression2.True(r.Value))
				return new ConstantNode(1);
			if (l != null && r != null && !Expression2.True(l.Value) && !Expression2.True(r.Value))
				return new ConstantNode(0);

			return this;
		}

		public override void WriteTo(TextWriter writer)
		{
			writer.Write("[");
			_lhs.WriteTo(writer);
			writer.Write("||");
			_rhs.WriteTo(writer);
			writer.Write("]");
		}
	}


	// Parameter getter
	private sealed class ParameterReference
	{
		public int index;
		public Expression2 owner;
		public double GetArgumentValue()
		{
			// Reads the owner's current argument array, which Evaluate(double[]) sets only for the
			// duration of that call; index is the parameter's position in the signature.
			return owner._parameters[index];
		}
	}

	// Function meta data from a function table
	public sealed class FunctionEntry
	{
		public string name;
		public int parameterCount;
		public Func<double[], double> body;
		/// <summary>
		/// Set only on entries added through RegisterExpression.
		/// </summary>
		public Expression2 expression;
	}
}
