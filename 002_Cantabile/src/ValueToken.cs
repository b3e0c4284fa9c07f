/*
 * Parsing turns text into a tree of closures, and evaluation runs that tree. Next() lexes one
 * token at a time into mKind, mSymbol and mLiteral. The recursive-descent Parse* methods read the
 * current token and build Func<MemberAccessorBase, object> nodes, and the finished tree is kept in
 * mRoot. Evaluate runs mRoot against a scope, so a value is parsed once and can be evaluated again
 * with different scopes. Operators are resolved only at evaluation time, through Apply, ToBool and
 * Narrow, so their types depend on the values the scope supplies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// One value of a byte-sequence description (see BytecodeEncoder), parsed from text and evaluated
/// against a scope. Syntax: numbers (decimal, 0x hex, 0b binary, '_' as separator, decimals and
/// exponents), "strings" with \ escapes, true, false, null; names and calls f(a, b) looked up in the
/// scope; a.b and a.b(c) on the value of a; [a, b] lists; unary - ! ~; binary * / % + - &lt;&lt; &gt;&gt;
/// &lt; &lt;= &gt; &gt;= == != &amp; ^ | &amp;&amp; ||; c ? a : b; // and /* */ comments. When declarations are
/// allowed, "var name = value" evaluates to a VariableReference.
/// </summary>
internal sealed class ValueToken
{
	/// <summary>
	/// Unknown marks a character that starts no token.
	/// </summary>
	private enum Kind { EOF, Literal, Identifier, Symbol, Unknown }

	/// <summary>
	/// Index 0 binds loosest, and ParseBinary recurses toward higher indexes, so "1 + 2 * 3"
	/// evaluates to 7. Each level is left-associative, so "8 - 2 - 1" is (8 - 2) - 1 = 5.
	/// </summary>
	private static readonly string[][] BinaryLevels =
	{
		new[] { "||" }, new[] { "&&" }, new[] { "|" }, new[] { "^" }, new[] { "&" }, new[] { "==", "!=" },
		new[] { "<", "<=", ">", ">=" }, new[] { "<<", ">>" }, new[] { "+", "-" }, new[] { "*", "/", "%" },
	};

	private bool mAllowDeclarations;
	/// <summary>
	/// This stays null until a Parse succeeds, and Evaluate throws while it is null.
	/// </summary>
	private Func<MemberAccessorBase, object> mRoot;

	// Lexer state, only while parsing
	private string mText;
	/// <summary>
	/// mPos is the next unread character, and mTokenStart is where the current token began.
	/// </summary>
	private int mPos;
	private int mTokenStart;
	private Kind mKind;
	private string mSymbol;
	private object mLiteral;

	/// <summary>
	/// mAllowDeclarations is still false here, so text given to the constructor treats "var" as an
	/// ordinary name; "var x = 1" stops at x and throws "Unexpected 'x'".
	/// </summary>
	public ValueToken( string text )
	{
		// Blank text skips parsing and leaves mRoot null.
		if( !string.IsNullOrWhiteSpace( text ) )
		{
			int position = 0;
			Parse( text, ref position );
			// The whole text must be one value, so text like "1 2" leaves position at 2 and throws
			// here.
			if( position < text.Length )
			{
				throw new InvalidDataException( string.Format( "Unexpected '{0}'", text[ position ] ) );
			}
		}
	}

	/// <summary>
	/// Allows a leading "var name = value" declaration.
	/// </summary>
	public void SetAllowDeclarations( bool allowDeclarations )
	{
		mAllowDeclarations = allowDeclarations;
	}

	/// <summary>
	/// Parses one value from text starting at position, which is moved to the first character not
	/// used (white space, ',' or ';' end a value).
	/// </summary>
	public bool Parse( string text, ref int position )
	{
		mText = text;
		mPos = position;
		try
		{
			// This primes the first token, because every Parse* method inspects the current token
			// rather than fetching one.
			Next();
			mRoot = ParseTop();
			// At EOF the trailing white space and comments count as used. Otherwise position is
			// the start of the token that was not consumed; for "a + 1 ; b", it is 6, the ';'.
			position = mKind == Kind.EOF ? text.Length : mTokenStart;
			// ParseTop either returns a node or throws, so a syntax error surfaces as
			// InvalidDataException rather than false, and the previous mRoot is kept.
			return mRoot != null;
		}
		finally
		{
			// This runs even when parsing throws.
			mText = null;
		}
	}

	public object Evaluate( MemberAccessorBase scope )
	{
		if( mRoot == null )
		{
			throw new InvalidOperationException( "Nothing has been parsed" );
		}
		return mRoot( scope );
	}

	//~ Lexer ................................................................

	private char Peek( int offset )
	{
		int i = mPos + offset;
		// Past the end, '\0' acts as a sentinel that matches none of the lexer's character tests.
		return i < mText.Length ? mText[ i ] : '\0';
	}

	private void Next()
	{
		// White space and comments
		while( true )
		{
			if( char.IsWhiteSpace( Peek( 0 ) ) )
			{
				mPos++;
			}
			else if( Peek( 0 ) == '/' && Peek( 1 ) == '/' )
			{
				// The line break itself is skipped as white space on the next pass.
				while( mPos < mText.Length && mText[ mPos ] != '\r' && mText[ mPos ] != '\n' )
				{
					mPos++;
				}
			}
			else if( Peek( 0 ) == '/' && Peek( 1 ) == '*' )
			{
				int end = mText.IndexOf( "*/", mPos + 2, StringComparison.Ordinal );
				mPos = end < 0 ? mText.Length : end + 2;
			}
			else
			{
				break;
			}
		}

		mTokenStart = mPos;
		char ch = Peek( 0 );
		if( mPos >= mText.Length )
		{
			mKind = Kind.EOF;
		}
		else if( ch >= '0' && ch <= '9' )
		{
			ReadNumber();
		}
		else if( ch == '"' )
		{
			ReadString();
		}
		else if( char.IsLetter( ch ) || ch == '_' || ch == '$' || ch == '#' )
		{
			// Digits are allowed only after the first character of a name; '_', '$' and '#' may
			// appear anywhere in it.
			while( char.IsLetterOrDigit( Peek( 0 ) ) || Peek( 0 ) == '_' || Peek( 0 ) == '$' || Peek( 0 ) == '#' )
			{
				mPos++;
			}
			string word = mText.Substring( mTokenStart, mPos - mTokenStart );
			// For null, mLiteral is left null, which is the literal's value.
			mKind = word == "true" || word == "false" || word == "null" ? Kind.Literal : Kind.Identifier;
			mLiteral = word == "true" ? ( object )true : word == "false" ? ( object )false : null;
			mSymbol = word;
		}
		else
		{
			// Two-character operators are tried first, so "<=" is not read as "<" followed by "=".
			// Math.Min covers the last character of the text.
			string two = mText.Substring( mPos, Math.Min( 2, mText.Length - mPos ) );
			if( Array.IndexOf( new[] { "&&", "||", "==", "!=", "<=", ">=", "<<", ">>" }, two ) >= 0 )
			{
				mSymbol = two;
			}
			else if( "()[],.?:=+-*/%&|^~!<>".IndexOf( ch ) >= 0 )
			{
				mSymbol = ch.ToString();
			}
			else
			{
				// Left unread, so a partial parse stops in front of it.
				mKind = Kind.Unknown;
				return;
			}
			mPos += mSymbol.Length;
			mKind = Kind.Symbol;
		}
	}

	private void ReadNumber()
	{
		int radix = 10;
		// The 0x or 0b prefix is skipped, so "0x" followed by no digits leaves digits empty and
		// throws below.
		if( Peek( 0 ) == '0' && ( Peek( 1 ) == 'x' || Peek( 1 ) == 'X' ) )
		{
			radix = 16;
		}
		else if( Peek( 0 ) == '0' && ( Peek( 1 ) == 'b' || Peek( 1 ) == 'B' ) )
		{
			radix = 2;
		}
		if( radix != 10 )
		{
			mPos += 2;
		}

		var digits = new StringBuilder();
		bool isFloat = false;
		while( true )
		{
			char ch = Peek( 0 );
			// '_' is dropped, but the mPos++ at the bottom still steps over it, so "1_000" reads
			// as 1000.
			if( ch == '_' )
			{
			}
			else if( radix == 16 ? Uri.IsHexDigit( ch ) : radix == 2 ? ch == '0' || ch == '1' : ch >= '0' && ch <= '9' )
			{
				digits.Append( ch );
			}
			else if( radix == 10 && ch == '.' && Peek( 1 ) >= '0' && Peek( 1 ) <= '9' )
			{
				isFloat = true;
				digits.Append( ch );
			}
			else if( radix == 10 && ( ch == 'e' || ch == 'E' ) )
			{
				isFloat = true;
				digits.Append( ch );
				// The exponent's sign is taken together with the e, so "1e-3" parses as 0.001.
				if( Peek( 1 ) == '+' || Peek( 1 ) == '-' )
				{
					digits.Append( Peek( 1 ) );
					mPos++;
				}
			}
			else
			{
				break;
			}
			mPos++;
		}

		// A letter or digit right after the number rejects it. "12ab" fails this way, and so does
		// "0b12", which stops at the 2.
		if( char.IsLetterOrDigit( Peek( 0 ) ) || digits.Length == 0 )
		{
			throw new InvalidDataException( string.Format( "Invalid number '{0}'", mText.Substring( mTokenStart, Math.Min( mPos + 1, mText.Length ) - mTokenStart ) ) );
		}

		mKind = Kind.Literal;
		if( isFloat )
		{
			mLiteral = double.Parse( digits.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture );
			return;
		}
		ulong value = 0;
		foreach( char ch in digits.ToString() )
		{
			// Each digit is read as hex, which covers all three radixes because digits were
			// already checked against the radix. For "0x1F", 1*16 + 15 = 31. Going past
			// ulong.MaxValue throws OverflowException.
			value = checked( value * ( ulong )radix + ( ulong )Convert.ToInt32( ch.ToString(), 16 ) );
		}
		// The result takes the smallest type that holds it: 31 becomes an int, 3000000000 a long,
		// and 2^63 a ulong.
		mLiteral = value <= int.MaxValue ? ( object )( int )value : value <= long.MaxValue ? ( object )( long )value : value;
	}

	private void ReadString()
	{
		var text = new StringBuilder();
		// This skips the opening quote; the mPos++ after the loop skips the closing one.
		mPos++;
		while( Peek( 0 ) != '"' )
		{
			// Peek gives '\0' at the end, so the loop condition alone would not stop there; this
			// check does.
			if( mPos >= mText.Length )
			{
				throw new InvalidDataException( "Unterminated string" );
			}
			char ch = mText[ mPos++ ];
			if( ch == '\\' )
			{
				ch = Peek( 0 );
				mPos++;
				switch( ch )
				{
					case 'b': ch = '\b'; break;
					case 'f': ch = '\f'; break;
					case 'n': ch = '\n'; break;
					case 'r': ch = '\r'; break;
					case 't': ch = '\t'; break;
					case 'u':
						ch = ( char )Convert.ToUInt16( mText.Substring( mPos, Math.Min( 4, mText.Length - mPos ) ), 16 );
						mPos += 4;
						break;
					case '"':
					case '\\':
					// These three escapes stand for themselves.
					case '/':
						break;
					default:
						throw new InvalidDataException( string.Format( "Invalid escape '\\{0}'", ch ) );
				}
			}
			text.Append( ch );
		}
		mPos++;
		mKind = Kind.Literal;
		mLiteral = text.ToString();
	}

	private bool IsSymbol( string symbol )
	{
		return mKind == Kind.Symbol && mSymbol == symbol;
	}

	private bool Accept( string symbol )
	{
		if( !IsSymbol( symbol ) )
		{
			return false;
		}
		Next();
		return true;
	}

	private void Expect( string symbol )
	{
		if( !Accept( symbol ) )
		{
			throw new InvalidDataException( string.Format( "Expected '{0}'", symbol ) );
		}
	}

	//~ Parser ...............................................................

	private Func<MemberAccessorBase, object> ParseTop()
	{
		// A declaration is recognised only at the very start of the value; anywhere else, "var" is
		// an ordinary name looked up in the scope.
		if( mAllowDeclarations && mKind == Kind.Identifier && mSymbol == "var" )
		{
			Next();
			if( mKind != Kind.Identifier )
			{
				throw new InvalidDataException( "Expected a variable name" );
			}
			string name = mSymbol;
			Next();
			// "var x" without "=" yields a VariableReference whose value is null. Otherwise the
			// value is recomputed on each Evaluate.
			Func<MemberAccessorBase, object> value = Accept( "=" ) ? ParseExpression() : null;
			return s => new VariableReference( name, value == null ? null : value( s ) );
		}
		return ParseExpression();
	}

	private Func<MemberAccessorBase, object> ParseExpression()
	{
		// The false branch is parsed by ParseExpression, so "a ? b : c ? d : e" groups as a ? b :
		// (c ? d : e). Only the chosen branch is evaluated.
		var condition = ParseBinary( 0 );
		if( !Accept( "?" ) )
		{
			return condition;
		}
		var whenTrue = ParseExpression();
		Expect( ":" );
		var whenFalse = ParseExpression();
		return s => ToBool( condition( s ) ) ? whenTrue( s ) : whenFalse( s );
	}

	private Func<MemberAccessorBase, object> ParseBinary( int level )
	{
		// Past the last level, the operands are unary expressions.
		if( level == BinaryLevels.Length )
		{
			return ParseUnary();
		}
		var lhs = ParseBinary( level + 1 );
		while( mKind == Kind.Symbol && Array.IndexOf( BinaryLevels[ level ], mSymbol ) >= 0 )
		{
			string op = mSymbol;
			Next();
			// The current tree is copied into left so that the new lambda captures it; capturing
			// lhs itself would make the lambda call itself once lhs is reassigned.
			var left = lhs;
			var right = ParseBinary( level + 1 );
			// && and || short-circuit and produce bool. Every other operator evaluates both sides
			// before calling Apply.
			if( op == "&&" )
			{
				lhs = s => ToBool( left( s ) ) && ToBool( right( s ) );
			}
			else if( op == "||" )
			{
				lhs = s => ToBool( left( s ) ) || ToBool( right( s ) );
			}
			else
			{
				lhs = s => Apply( op, left( s ), right( s ) );
			}
		}
		return lhs;
	}

	private Func<MemberAccessorBase, object> ParseUnary()
	{
		if( Accept( "-" ) )
		{
			var operand = ParseUnary();
			// Negation is computed as 0 - x through Apply, so integers stay integral and -2.5
			// stays a double; a string operand throws.
			return s => Apply( "-", 0, operand( s ) );
		}
		if( Accept( "!" ) )
		{
			var operand = ParseUnary();
			return s => !ToBool( operand( s ) );
		}
		if( Accept( "~" ) )
		{
			var operand = ParseUnary();
			// Convert.ToInt64 rounds a double first, and the result is narrowed, so ~5 gives the
			// int -6.
			return s => Narrow( ~Convert.ToInt64( operand( s ), CultureInfo.InvariantCulture ) );
		}

		var node = ParsePrimary();
		// Member access binds tighter than the prefix operators, so "-a.b" is -(a.b).
		while( Accept( "." ) )
		{
			node = ParseMember( node );
		}
		return node;
	}

	private Func<MemberAccessorBase, object> ParsePrimary()
	{
		if( mKind == Kind.Literal )
		{
			object value = mLiteral;
			Next();
			return s => value;
		}
		if( Accept( "(" ) )
		{
			var inner = ParseExpression();
			Expect( ")" );
			return inner;
		}
		if( Accept( "[" ) )
		{
			var items = new List<Func<MemberAccessorBase, object>>();
			// A trailing comma is accepted in "[1, 2,]", and "[]" yields an empty object[].
			while( !IsSymbol( "]" ) && mKind != Kind.EOF )
			{
				items.Add( ParseExpression() );
				if( !Accept( "," ) )
				{
					break;
				}
			}
			Expect( "]" );
			return s => items.Select( item => item( s ) ).ToArray();
		}
		if( mKind == Kind.Identifier )
		{
			return ParseMember( null );
		}
		throw new InvalidDataException( mKind == Kind.EOF ? "Unexpected end of text" : string.Format( "Unexpected '{0}'", mText[ mTokenStart ] ) );
	}

	/// <summary>
	/// A name, or a call when arguments follow, looked up on target's value or, without a target,
	/// in the scope.
	/// </summary>
	private Func<MemberAccessorBase, object> ParseMember( Func<MemberAccessorBase, object> target )
	{
		if( mKind != Kind.Identifier )
		{
			throw new InvalidDataException( "Expected a name" );
		}
		string name = mSymbol;
		Next();
		List<Func<MemberAccessorBase, object>> args = null;
		if( Accept( "(" ) )
		{
			args = new List<Func<MemberAccessorBase, object>>();
			// "f()" gives an empty argument list and so makes a call, while plain "f" leaves args
			// null and makes a name lookup.
			if( !Accept( ")" ) )
			{
				do
				{
					args.Add( ParseExpression() );
				}
				while( Accept( "," ) );
				Expect( ")" );
			}
		}

		return s =>
		{
			MemberAccessorBase accessor = s;
			if( target != null )
			{
				object value = target( s );
				// A value that is not an accessor is wrapped in a ReflectiveAccessor. A null value
				// leaves accessor null and ends in the "not available" error.
				accessor = value as MemberAccessorBase ?? ( value == null ? null : new ReflectiveAccessor( value ) );
			}
			object result;
			if( accessor != null && ( args == null
				? accessor.TryGetMember( name, out result )
				: accessor.TryGetMember( name, args.Select( a => a( s ) ).ToArray(), out result ) ) )
			{
				return result;
			}
			throw new InvalidOperationException( string.Format( "'{0}' is not available here", name ) );
		};
	}

	//~ Evaluation ...........................................................

	private static bool ToBool( object value )
	{
		if( value is bool )
		{
			return ( bool )value;
		}
		if( IsNumber( value ) )
		{
			// Any nonzero number is true; null, strings and other values throw.
			return Convert.ToDouble( value, CultureInfo.InvariantCulture ) != 0;
		}
		throw new InvalidOperationException( string.Format( "Can't convert {0} to bool", value == null ? "null" : value.GetType().Name ) );
	}

	private static bool IsNumber( object value )
	{
		return value is int || value is long || value is ulong || value is uint || value is short || value is ushort
			|| value is byte || value is sbyte || value is double || value is float || value is decimal;
	}

	private static object Narrow( long value )
	{
		return value >= int.MinValue && value <= int.MaxValue ? ( object )( int )value : value;
	}

	/// <summary>
	/// Integers compute as 64-bit integers, any other number as double; + joins strings and
	/// == / != compare anything else by value.
	/// </summary>
	private static object Apply( string op, object a, object b )
	{
		// If either side is a string, + concatenates, so "a" + 1 gives "a1".
		if( op == "+" && ( a is string || b is string ) )
		{
			return Convert.ToString( a, CultureInfo.InvariantCulture ) + Convert.ToString( b, CultureInfo.InvariantCulture );
		}
		// Values that are not numbers, bools included, support only == and !=, which use Equals;
		// "1" == 1 is therefore false, not an error.
		if( !IsNumber( a ) || !IsNumber( b ) )
		{
			if( op == "==" || op == "!=" )
			{
				return Equals( a, b ) == ( op == "==" );
			}
			throw new InvalidOperationException( string.Format( "Can't apply '{0}' to {1} and {2}", op, a == null ? "null" : a.GetType().Name, b == null ? "null" : b.GetType().Name ) );
		}

		// Any floating operand switches arithmetic to double. The bitwise and shift operators use
		// long regardless, so 2.5 & 3 rounds 2.5 to 2 and gives 2.
		bool integral = !( a is double || a is float || a is decimal || b is double || b is float || b is decimal );
		if( integral || op == "&" || op == "|" || op == "^" || op == "<<" || op == ">>" )
		{
			// Convert.ToInt64 throws OverflowException for a ulong above long.MaxValue. Integer
			// division truncates, so 7 / 2 gives 3, and dividing by zero throws
			// DivideByZeroException.
			long x = Convert.ToInt64( a, CultureInfo.InvariantCulture );
			long y = Convert.ToInt64( b, CultureInfo.InvariantCulture );
			switch( op )
			{
				case "+": return Narrow( x + y );
				case "-": return Narrow( x - y );
				case "*": return Narrow( x * y );
				case "/": return Narrow( x / y );
				case "%": return Narrow( x % y );
				case "&": return Narrow( x & y );
				case "|": return Narrow( x | y );
				case "^": return Narrow( x ^ y );
				// C# uses only the low 6 bits of a long's shift count; 1 << 3 gives 8.
				case "<<": return Narrow( x << ( int )y );
				case ">>": return Narrow( x >> ( int )y );
				case "<": return x < y;
				case "<=": return x <= y;
				case ">": return x > y;
				case ">=": return x >= y;
				case "==": return x == y;
				default: return x != y;
			}
		}

		// In double arithmetic, 7.0 / 2 gives 3.5, and dividing by zero gives infinity or NaN
		// rather than throwing.
		double p = Convert.ToDouble( a, CultureInfo.InvariantCulture );
		double q = Convert.ToDouble( b, CultureInfo.InvariantCulture );
		switch( op )
		{
			case "+": return p + q;
			case "-": return p - q;
			case "*": return p * q;
			case "/": return p / q;
			case "%": return p % q;
			case "<": return p < q;
			case "<=": return p <= q;
			case ">": return p > q;
			case ">=": return p >= q;
			case "==": return p == q;
			default: return p != q;
		}
	}
}
