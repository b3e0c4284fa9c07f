/*
 * Parses expression text into a node tree, resolves names against an ordered list of function
 * tables, and evaluates the tree to a double. Parse runs a recursive descent from ParseExpr down
 * to ParseTerm over a Lexer held only for that call, then marks the tree as unsimplified. The
 * first Evaluate, or an explicit Simplify, resolves every name against Scopes and folds constants,
 * so Scopes must be filled before then. DefineSignature names the expression and registers its
 * parameters in a local scope placed first, and Evaluate(double[]) supplies their values for one
 * evaluation.
 */
using System.Collections.Generic;
using System;
using System.IO;

/// <summary>
/// This is a simple expression evaluator.
/// 
/// Supports identifiers, function calls, literals, brackets, and the following operators (in order of highest to lowest precedence)
///
///		! -
///		* /
///		+ -
///		&lt;= &lt; &gt;= &gt; == !=
///		&amp;&amp; ||
///		?:
///
/// </summary>
public sealed partial class Expression2
{
	/// <summary>
	/// Created lazily by GetLocalScope and inserted at the front of Scopes at that point.
	/// </summary>
	private FunctionTable _scope;
	private string _name;
	private List<string> _parameterNames;
	private double[] _parameters;
	private string _string;
	/// <summary>
	/// Set while Evaluate runs, so that evaluation reaching this expression again is detected.
	/// </summary>
	private bool _evaluating;
	private ExpressionNode _expr;
	/// <summary>
	/// True once the tree is simplified or is a bare constant; Parse resets it to false.
	/// </summary>
	private bool _parsed;
	/// <summary>
	/// Non-null only during Parse, so the Parse* methods can share it.
	/// </summary>
	private Lexer _lexer;
	private static FunctionTable s_builtins;

	// Function tables searched (in order) when resolving names
	public List<FunctionTable> Scopes = new List<FunctionTable>();

	// Constructor
	public Expression2(double literalValue)
	{
		_expr = new ConstantNode(literalValue);
		_parsed = true;
		// Keeps nine significant digits of the value as its source text.
		_string = literalValue.ToString("G9");
	}

	public Expression2(string expression)
	{
		// Blank text skips parsing and leaves no tree.
		if (!string.IsNullOrWhiteSpace(expression))
		{
			Parse(expression);
		}
	}

	// Original expression
	public string GetSource()
	{
		return _string;
	}

	// Get the expressions initial (possibly empty) scope.
	public FunctionTable GetLocalScope()
	{
		// Placed at the front so names it defines, such as parameters, shadow tables already in
		// Scopes.
		if (_scope == null)
		{
			_scope = new FunctionTable();
			Scopes.Insert(0, _scope);
		}
		return _scope;
	}

	// Simplify the expression
	public void Simplify()
	{
		// Runs once per parse, and each call node keeps the entry it found, so later changes to
		// Scopes take effect only after another Parse.
		if (!_parsed)
		{
			_expr = _expr.Simplify(this);
			_parsed = true;
		}
	}

	// Write out the current simplified expression
	public void WriteTo(TextWriter writer)
	{
		writer.Write("Eval:");
		_expr.WriteTo(writer);
	}

	// Convert expression to string
	public override string ToString()
	{
		StringWriter sw = new StringWriter();
		WriteTo(sw);
		return sw.ToString();
	}

	// Evaluate the expression
	public double Evaluate()
	{
		if (!_parsed)
		{
			Simplify();
		}

		// Evaluation has reached this expression again, for instance through a function added with
		// RegisterExpression, which would otherwise recurse without end.
		if (_evaluating)
		{
			throw new InvalidOperationException("Circular Ref");
		}

		try
		{
			_evaluating = true;
			return _expr.Evaluate(this);
		}
		finally
		{
			// Reset in finally so that an exception does not leave the expression permanently
			// flagged.
			_evaluating = false;
		}
	}

	// Parse an expression
	public void Parse(string expressions)
	{
		// Stored before parsing, so GetSource returns the text even when parsing throws.
		_string = expressions;

		try
		{
			using (var reader = new StringReader(expressions))
			{
				_lexer = new Lexer(reader);
				_expr = ParseExpr();
				// Rejects trailing input: "1 2" parses 1 and then fails on the leftover literal.
				_lexer.Expect(Token.EOF);
				// Marks the new tree as unsimplified so the next Evaluate resolves its names.
				_parsed = false;
			}
		}
		finally
		{
			_lexer = null;
		}
	}

	// Parse a signature
	// Assumes "identifier(param1,param2,...)"
	public void DefineSignature(string s)
	{
		// Setup
		Lexer lex = new Lexer(new StringReader(s));

		// Parse function name
		lex.Expect(Token.Identifier);
		_name = lex.Text;

		// Parameter names
		_parameterNames = new List<string>();
		lex.NextToken();                // could be '(' or EOF

		// Has a parameter list?
		if (lex.Accept(Token.OpenRound))
		{
			// Parse parameter names
			if (!lex.Accept(Token.CloseRound))
			{
				do
				{
					lex.Expect(Token.Identifier);
					_parameterNames.Add(lex.Text);
					lex.NextToken();

				} while (lex.Accept(Token.Comma));
				lex.ExpectAndAdvance(Token.CloseRound);
			}
		}
		// A bare name such as "gain" is accepted as a signature with no parameters, as is
		// "gain()".
		lex.Expect(Token.EOF);

		// Setup each parameter
		for (int i = 0; i < _parameterNames.Count; i++)
		{
			var reference = new ParameterReference
			{
				owner = this,
				index = i
			};
			// Each parameter becomes a zero-argument function in the local scope; "gain(x, y)"
			// registers x and y to read slots 0 and 1 of the array given to Evaluate(double[]).
			GetLocalScope().Register(_parameterNames[i], reference.GetArgumentValue);
		}
	}

	// Get the name of the expression
	public string GetName()
	{
		return _name;
	}

	// Get the number parameters
	public int GetParameterCount()
	{
		// Zero when no signature has been defined.
		return _parameterNames?.Count ?? 0;
	}

	// Evaluate with parameters
	public double Evaluate(double[] parameters)
	{
		// Validate
		if (_parameterNames == null)
		{
			// No parameters
			if (parameters == null || parameters.Length == 0)
			{
				return Evaluate();
			}
		}

		// The argument count must match the signature exactly, otherwise ArgumentException is
		// thrown.
		if (parameters.Length != _parameterNames.Count)
		{
			throw new System.ArgumentException($"Expression '{_name}' expects {_parameterNames.Count} parameters, but received {parameters.Length}");
		}

		// The caller's array is stored without copying and read by ParameterReference during this
		// evaluation only.
		try
		{
			// Save parameter array
			_parameters = parameters;

			// Evaluate
			return Evaluate();
		}
		finally
		{
			// Restore parameter array on way out
			_parameters = null;
		}
	}

	// Parsing

	// Parse a term
	private ExpressionNode ParseTerm()
	{
		ExpressionNode left = null;
		switch (_lexer.Kind)
		{
			// Literal
			case Token.Literal:
				left = new ConstantNode(_lexer.GetLiteralValue());
				_lexer.NextToken();
				break;

			// Bracketed expression
			case Token.OpenRound:
				_lexer.NextToken();
				left = ParseExpr();
				_lexer.ExpectAndAdvance(Token.CloseRound);
				break;

			// An identifier?
			case Token.Identifier:
				string name = _lexer.Text;
				_lexer.NextToken();

				// Read params?
				List<ExpressionNode> parameters = new List<ExpressionNode>();
				// "f" and "f()" both give a zero-argument call; arguments are full expressions
				// separated by commas.
				if (_lexer.Accept(Token.OpenRound) && !_lexer.Accept(Token.CloseRound))
				{
					do
					{
						parameters.Add(ParseExpr());
					} while (_lexer.Accept(Token.Comma));
					_lexer.ExpectAndAdvance(Token.CloseRound);
				}

				left = new FunctionCallNode(name, parameters.ToArray());
				break;

			default:
				throw new InvalidDataException($"Unexpected token {_lexer.Kind.ToString()}");
		}

		return left;
	}

	// Parse a unary
	private ExpressionNode ParseUnary()
	{
		// Unary
		switch (_lexer.Kind)
		{
			// Optional -
			case Token.Subtract:
				_lexer.NextToken();
				var arg = ParseUnary();
				// Negating a literal folds into the literal, so "--5" becomes the constant 5;
				// other operands get a Negate node. Unary operators bind tighter than *, so "-a*b"
				// is (-a)*b.
				if (arg is ConstantNode)
				{
					// don't create unnecessary expression!
					(arg as ConstantNode).Negate();
					return arg;
				}
				else
				{
					return new UnaryOperatorNode(arg, UnaryOperatorNode.Negate);
				}

			case Token.LogicalNot:
				_lexer.NextToken();
				return new UnaryOperatorNode(ParseUnary(), UnaryOperatorNode.LogicalNot2);
		}

		return ParseTerm();
	}

	// Parse multiplication, divide
	private ExpressionNode ParseMultiplicative()
	{
		ExpressionNode left = ParseUnary();
		OperatorChain expr = null;
		while (true)
		{
			Func<double, double, double> op = null;
			switch (_lexer.Kind)
			{
				case Token.Multiply:
					op = Multiply2;
					break;

				case Token.Divide:
					op = Divide2;
					break;
			}

			if (op == null)
			{
				return left;
			}

			if (expr == null)
			{
				// The first operator wraps the left operand in a chain seeded with 1 and joined by
				// Multiply2, so "a*b/c" becomes [a, *b, /c], evaluated as (a*b)/c; a lone operand
				// is returned unwrapped.
				expr = new OperatorChain(1);
				expr.AddTerm(left, Multiply2);
				left = expr;
			}

			_lexer.NextToken();
			expr.AddTerm(ParseUnary(), op);
		}
	}

	// Parse addition, subtract
	private ExpressionNode ParseAdditive()
	{
		ExpressionNode left = ParseMultiplicative();
		OperatorChain expr = null;
		while (true)
		{
			Func<double, double, double> op = null;
			switch (_lexer.Kind)
			{
				case Token.Add:
					op = Add2;
					break;

				case Token.Subtract:
					op = Subtract2;
					break;
			}
			if (op == null)
			{
				return left;
			}

			if (expr == null)
			{
				// Same scheme with seed 0 and Add2, so "a-b+c" evaluates as (a-b)+c.
				expr = new OperatorChain(0);
				expr.AddTerm(left, Add2);
				left = expr;
			}

			_lexer.NextToken();
			expr.AddTerm(ParseMultiplicative(), op);
		} ;
	}

	// Parse comparison
	private ExpressionNode ParseComparison()
	{
		ExpressionNode left = ParseAdditive();
		// Only one comparison is taken per level: in "a < b < c" the second '<' is left unread,
		// and Parse then fails expecting EOF, so brackets are needed.
		switch (_lexer.Kind)
		{
			case Token.CompareEQ:
				_lexer.NextToken();
				return new BinaryOperatorNode(left, ParseAdditive(), Equal);

			case Token.CompareNE:
				_lexer.NextToken();
				return new BinaryOperatorNode(left, ParseAdditive(), NotEqual);

			case Token.CompareGT:
				_lexer.NextToken();
				return new BinaryOperatorNode(left, ParseAdditive(), GreaterThan);

			case Token.CompareGE:
				_lexer.NextToken();
				return new BinaryOperatorNode(left, ParseAdditive(), GreaterOrEqual);

			case Token.CompareLT:
				_lexer.NextToken();
				return new BinaryOperatorNode(left, ParseAdditive(), LessThan);

			case Token.CompareLE:
				_lexer.NextToken();
				return new BinaryOperatorNode(left, ParseAdditive(), LessOrEqual);

			default:
				return left;
		}
	}

	// Parse and/or
	private ExpressionNode ParseLogic()
	{
		ExpressionNode lhs = ParseComparison();
		while (true)
		{
			// && and || share one precedence and group left to right, so "a || b && c" means (a ||
			// b) && c.
			switch (_lexer.Kind)
			{
				case Token.LogicalAnd:
					_lexer.NextToken();
					lhs = new LogicalAndNode(lhs, ParseComparison());
					continue;

				case Token.LogicalOr:
					_lexer.NextToken();
					lhs = new LogicalOrNode(lhs, ParseComparison());
					continue;
			}
			break;
		}
		return lhs;
	}

	// Parse ternary
	private ExpressionNode ParseTernary()
	{
		ExpressionNode test = ParseLogic();
		if (_lexer.Accept(Token.Ternary))
		{
			// Both branches recurse into ParseTernary, so "a ? b : c ? d : e" groups as a ? b : (c
			// ? d : e).
			ExpressionNode vtrue = ParseTernary();
			_lexer.ExpectAndAdvance(Token.Colon);
			ExpressionNode vfalse = ParseTernary();
			return new ConditionalNode(test, vtrue, vfalse);
		}
		else
		{
			return test;
		}
	}

	// Parse top expression
	private ExpressionNode ParseExpr()
	{
		return ParseTernary();
	}


	// Node support

	// Static math functions
	public static double Add2(double x, double y)
	{
		return x + y;
	}

	public static double Subtract2(double x, double y)
	{
		return x - y;
	}

	public static double Multiply2(double x, double y)
	{
		return x * y;
	}

	public static double Divide2(double x, double y)
	{
		return x / y;
	}

	/// <summary>
	/// Comparisons yield 1 or 0, so their results can feed arithmetic and logic alike.
	/// </summary>
	public static double Equal(double x, double y)
	{
		return x == y ? 1 : 0;
	}

	public static double NotEqual(double x, double y)
	{
		return x != y ? 1 : 0;
	}

	public static double LessThan(double x, double y)
	{
		return x < y ? 1 : 0;
	}

	public static double LessOrEqual(double x, double y)
	{
		return x <= y ? 1 : 0;
	}

	public static double GreaterThan(double x, double y)
	{
		return x > y ? 1 : 0;
	}

	public static double GreaterOrEqual(double x, double y)
	{
		return x >= y ? 1 : 0;
	}

	private static bool True(double val)
	{
		// NaN is false, so a test such as 0/0 takes the false branch.
		return val != 0 && !double.IsNaN(val);
	}

	// Get the shared table of built-in functions
	public static FunctionTable GetBuiltins()
	{
		// Built lazily and shared; marked fallback so calls with constant arguments fold during
		// Simplify. It is searched only by expressions whose Scopes include it.
		if (s_builtins == null)
		{
			s_builtins = new FunctionTable();
			s_builtins.SetFallback(true);
			s_builtins.Register("Abs", new Func<double, double>(Math.Abs));
			s_builtins.Register("Acos", new Func<double, double>(Math.Acos));
			s_builtins.Register("Asin", new Func<double, double>(Math.Asin));
			s_builtins.Register("Atan", new Func<double, double>(Math.Atan));
			s_builtins.Register("Atan2", new Func<double, double, double>(Math.Atan2));
			s_builtins.Register("Ceiling", new Func<double, double>(Math.Ceiling));
			s_builtins.Register("Cos", new Func<double, double>(Math.Cos));
			s_builtins.Register("Cosh", new Func<double, double>(Math.Cosh));
			s_builtins.Register("E", () => Math.E);
			s_builtins.Register("Exp", new Func<double, double>(Math.Exp));
			s_builtins.Register("Floor", new Func<double, double>(Math.Floor));
			s_builtins.Register("Log", a => Math.Log(a));
			// The same name with another argument count is a separate entry, so Log(x) and Log(x,
			// b) resolve independently.
			s_builtins.Register("Log", (a, b) => Math.Log(a, b));
			s_builtins.Register("Log10", new Func<double, double>(Math.Log10));
			s_builtins.Register("Min", new Func<double, double, double>(Math.Min));
			s_builtins.Register("Max", new Func<double, double, double>(Math.Max));
			s_builtins.Register("PI", () => Math.PI);
			s_builtins.Register("Pow", new Func<double, double, double>(Math.Pow));
			s_builtins.Register("Round", new Func<double, double>(Math.Round));
			s_builtins.Register("Sign", a => Math.Sign(a));
			s_builtins.Register("Sin", new Func<double, double>(Math.Sin));
			s_builtins.Register("Sinh", new Func<double, double>(Math.Sinh));
			s_builtins.Register("Sqrt", new Func<double, double>(Math.Sqrt));
			s_builtins.Register("Tan", new Func<double, double>(Math.Tan));
			s_builtins.Register("Tanh", new Func<double, double>(Math.Tanh));
			s_builtins.Register("Truncate", new Func<double, double>(Math.Truncate));
			s_builtins.Register("isNaN", a => double.IsNaN(a) ? 1 : 0);
			s_builtins.Register("isInfinity", a => double.IsInfinity(a) ? 1 : 0);
			s_builtins.Register("PositiveInfinity", () => double.PositiveInfinity);
			s_builtins.Register("NaN", () => double.NaN);
			s_builtins.Register("Epsilon", () => double.Epsilon);
			s_builtins.Register("Max_dB", () => double.MaxValue);
			s_builtins.Register("Min_dB", () => double.MinValue);
			s_builtins.Register("FloatEpsilon", () => float.Epsilon);
			s_builtins.Register("MaxValue", () => float.MaxValue);
			s_builtins.Register("MinValue", () => float.MinValue);
			s_builtins.Register("LinearToDB", a => 20 * Math.Log10(a));
			// The second argument is a floor: results at or below it become negative infinity,
			// e.g. LinearToDB(0.001, -50) computes -60, which is below -50.
			s_builtins.Register("LinearToDB", (a, b) => { var v = 20 * Math.Log10(a); return v <= b ? double.NegativeInfinity : v; });
			s_builtins.Register("DBToLinear", a => Math.Pow(10, a / 20));
			// Inputs at or below b give 0, e.g. DBToLinear(-20, -60) is 0.1 while DBToLinear(-70,
			// -60) is 0.
			s_builtins.Register("DBToLinear", (a, b) => a <= b ? 0 : Math.Pow(10, a / 20));
		}
		return s_builtins;
	}

	// Register the conversion used when reading expressions
	public static void RegisterFactory()
	{
		// Strings are parsed as expression text; any other value is converted to double and
		// wrapped as a constant expression.
		Serializer.RegisterFactory<Expression2>(o =>
		{
			if (o is string)
			{
				return new Expression2((string)o);
			}
			else
			{
				// Convert to a double and create a literal expression
				var d = (double)Convert.ChangeType(o, typeof(double));
				return new Expression2(d);
			}
		});
	}
}
