/*
 * Performs arithmetic, comparison, bitwise, logical and shift operators on boxed operands at run
 * time. Each operator first reduces the runtime TypeCodes of its two operands to one combined
 * TypeCode, using GetTableIndex and the 18 by 18 sm_cache table. It then converts both operands to
 * that type with Convert and applies the C# operator, or throws InvalidCastException when it has
 * no case for the combined code. Unary operators pass the same operand twice, so they read the
 * table's diagonal. InvokeBinary and InvokeUnary pick a method by the BinaryOperator value's
 * position in sm_binaryOps or sm_unaryOps, so the enum order and the array order must match.
 */
using System;

/// <summary>
/// The actual runtime implementations of operators.
/// </summary>
sealed class DynamicOperators2
{
	// Is this a logical operator
	public static bool IsLogicalOperator(BinaryOperator op)
	{
		// Counts logical_not along with the two binary logical operators, although InvokeBinary
		// rejects it and only InvokeUnary handles it.
		return op == BinaryOperator.logical_and || op == BinaryOperator.logical_or || op == BinaryOperator.logical_not;
	}

	// Throw for incompatible operand types
	private static void ThrowInvalidCast(object left, object right, string op)
	{
		// This method always throws, but the compiler cannot see that it never returns, so each
		// caller still writes return null after it. The message carries the operator text and both
		// runtime type names.
		throw new InvalidCastException(string.Format("Operator '{0}' incompatible with operanbds of type '{1}' and '{2}'", op,left.GetType(), right.GetType()));
	}

	/// <summary>
	/// Single-operand form used by the unary operators; like the two-operand form, it always throws
	/// InvalidCastException.
	/// </summary>
	private static void ThrowInvalidCast(object left, string op)
	{
		throw new InvalidCastException(string.Format("Operator '{0}' incompatible with operand of type '{1}'", op, left.GetType()));
	}
	
	// Combined TypeCode for two values
	private static TypeCode GetCombinedTypeCode(object o1, object o2)
	{
		// Both operands must be non-null because GetType is called on each. An enum value reports
		// the TypeCode of its underlying integer type, so enums combine like that integer type.
		var t1 = System.Type.GetTypeCode(o1.GetType());
		var t2 = System.Type.GetTypeCode(o2.GetType());

		// Indexed by table position; the table is 18 by 18, in the order of its row labels.
		return sm_cache[GetTableIndex(t1), GetTableIndex(t2)];
	}

	// Row/column of the typecode lookup table for a TypeCode
	private static int GetTableIndex(TypeCode t)
	{
		// Maps a TypeCode to its sm_cache row and column. Index 14 is never returned. TypeCodes
		// not listed here, such as Object, go to 16, and Empty and DBNull go to 17. Rows and
		// columns 16 and 17 are all Empty, and no operator has an Empty case, so any such operand
		// makes the operator throw.
		switch (t)
		{
			case TypeCode.SByte: return 0;
			case TypeCode.Byte: return 1;
			case TypeCode.Int16: return 2;
			case TypeCode.UInt16: return 3;
			case TypeCode.Int32: return 4;
			case TypeCode.UInt32: return 5;
			case TypeCode.Int64: return 6;
			case TypeCode.UInt64: return 7;
			case TypeCode.Char: return 8;
			case TypeCode.Double: return 9;
			case TypeCode.Single: return 10;
			case TypeCode.Boolean: return 11;
			case TypeCode.Decimal: return 12;
			case TypeCode.DateTime: return 13;
			case TypeCode.String: return 15;
			case TypeCode.Empty:
			case TypeCode.DBNull: return 17;
			default: return 16;
		}
	}

	/// <summary>
	/// Worked cases from the table: byte + uint is row 1, column 5, giving UInt32, so both operands
	/// convert to uint. int + uint gives Int64, and int + double gives Double. Single + Single
	/// gives Double, so the result is a double. A number + string gives String, so 1 + "a" yields
	/// "1a". bool + bool gives Boolean, which Add has no case for, so it throws.
	/// </summary>
	public static object Add(object left, object right)
	{
		// Char and bool combine with numbers as Int32 or wider. 'A' + 1 converts 'A' through
		// Convert.ToInt32 to 65 and yields 66, and true + 1 yields 2.
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Int32:
				return Convert.ToInt32(left) + Convert.ToInt32(right);
			case TypeCode.UInt32:
				return Convert.ToUInt32(left) + Convert.ToUInt32(right);
			case TypeCode.Int64:
				return Convert.ToInt64(left) + Convert.ToInt64(right);
			case TypeCode.UInt64:
				return Convert.ToUInt64(left) + Convert.ToUInt64(right);
			case TypeCode.Double:
				return Convert.ToDouble(left) + Convert.ToDouble(right);
			case TypeCode.Decimal:
				// Decimal arithmetic throws OverflowException when the result is out of range.
				return Convert.ToDecimal(left) + Convert.ToDecimal(right);
			case TypeCode.String:
				return Convert.ToString(left) + Convert.ToString(right);
		}

		ThrowInvalidCast(left, right, "+");
		return null;
	}

	/// <summary>
	/// Uses the same promotion as Add but has no String case, so any pair that combines to String
	/// throws here.
	/// </summary>
	public static object Subtract(object left, object right)
	{
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Int32:
				return Convert.ToInt32(left) - Convert.ToInt32(right);
			case TypeCode.UInt32:
				return Convert.ToUInt32(left) - Convert.ToUInt32(right);
			case TypeCode.Int64:
				return Convert.ToInt64(left) - Convert.ToInt64(right);
			case TypeCode.UInt64:
				return Convert.ToUInt64(left) - Convert.ToUInt64(right);
			case TypeCode.Double:
				return Convert.ToDouble(left) - Convert.ToDouble(right);
			case TypeCode.Decimal:
				return Convert.ToDecimal(left) - Convert.ToDecimal(right);
		}

		ThrowInvalidCast(left, right, "-");
		return null;
	}

	/// <summary>
	/// uint * int combines to Int64 (row 5, column 4), so 3u * -2 yields -6 as a long.
	/// </summary>
	public static object Multiply(object left, object right)
	{
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Int32:
				return Convert.ToInt32(left) * Convert.ToInt32(right);
			case TypeCode.UInt32:
				return Convert.ToUInt32(left) * Convert.ToUInt32(right);
			case TypeCode.Int64:
				return Convert.ToInt64(left) * Convert.ToInt64(right);
			case TypeCode.UInt64:
				return Convert.ToUInt64(left) * Convert.ToUInt64(right);
			case TypeCode.Double:
				return Convert.ToDouble(left) * Convert.ToDouble(right);
			case TypeCode.Decimal:
				return Convert.ToDecimal(left) * Convert.ToDecimal(right);
		}

		ThrowInvalidCast(left, right, "*");
		return null;
	}

	/// <summary>
	/// The integer and decimal cases throw DivideByZeroException on a zero divisor, while the
	/// Double case yields infinity or NaN. Integer division truncates toward zero: 7 / 2 is 3 and
	/// -7 / 2 is -3.
	/// </summary>
	public static object Divide(object left, object right)
	{
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Int32:
				return Convert.ToInt32(left) / Convert.ToInt32(right);
			case TypeCode.UInt32:
				return Convert.ToUInt32(left) / Convert.ToUInt32(right);
			case TypeCode.Int64:
				return Convert.ToInt64(left) / Convert.ToInt64(right);
			case TypeCode.UInt64:
				return Convert.ToUInt64(left) / Convert.ToUInt64(right);
			case TypeCode.Double:
				return Convert.ToDouble(left) / Convert.ToDouble(right);
			case TypeCode.Decimal:
				return Convert.ToDecimal(left) / Convert.ToDecimal(right);
		}

		ThrowInvalidCast(left, right, "/");
		return null;
	}

	/// <summary>
	/// In C# the sign of the remainder follows the left operand, so -7 % 3 is -1. A zero divisor
	/// throws for the integer and decimal cases and gives NaN for Double.
	/// </summary>
	public static object Modulo(object left, object right)
	{
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Int32:
				return Convert.ToInt32(left) % Convert.ToInt32(right);
			case TypeCode.UInt32:
				return Convert.ToUInt32(left) % Convert.ToUInt32(right);
			case TypeCode.Int64:
				return Convert.ToInt64(left) % Convert.ToInt64(right);
			case TypeCode.UInt64:
				return Convert.ToUInt64(left) % Convert.ToUInt64(right);
			case TypeCode.Double:
				return Convert.ToDouble(left) % Convert.ToDouble(right);
			case TypeCode.Decimal:
				return Convert.ToDecimal(left) % Convert.ToDecimal(right);
		}

		ThrowInvalidCast(left, right, "%");
		return null;
	}

	// Unary minus
	public static object Negate(object left)
	{
		// On the diagonal, sbyte, byte, short, ushort and char all land on Int32, so negating a
		// byte 5 yields int -5. In C#, negating a uint promotes it to long, so the UInt32 case
		// returns a long. UInt64 has no case, so it throws.
		switch (GetCombinedTypeCode(left, left))
		{
			case TypeCode.Int32:
				return -Convert.ToInt32(left);
			case TypeCode.UInt32:
				return -Convert.ToUInt32(left);
			case TypeCode.Int64:
				return -Convert.ToInt64(left);
			case TypeCode.Double:
				return -Convert.ToDouble(left);
			case TypeCode.Decimal:
				return -Convert.ToDecimal(left);
		}

		ThrowInvalidCast(left, "+");
		return null;
	}
	/// <summary>
	/// Returns the boxed int from CompareTo (negative, zero or positive); the six relational
	/// methods below unbox it and test its sign. The Boolean case is reached only when both
	/// operands are bool, and there false sorts before true. A bool with a number combines to
	/// Int32, so true compares as 1.
	/// </summary>
	public static object Compare(object left, object right)
	{
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Int32:
				return Convert.ToInt32(left).CompareTo(Convert.ToInt32(right));
			case TypeCode.UInt32:
				return Convert.ToUInt32(left).CompareTo(Convert.ToUInt32(right));
			case TypeCode.Int64:
				return Convert.ToInt64(left).CompareTo(Convert.ToInt64(right));
			case TypeCode.UInt64:
				return Convert.ToUInt64(left).CompareTo(Convert.ToUInt64(right));
			case TypeCode.Double:
				return Convert.ToDouble(left).CompareTo(Convert.ToDouble(right));
			case TypeCode.Decimal:
				return Convert.ToDecimal(left).CompareTo(Convert.ToDecimal(right));
			case TypeCode.Boolean:
				return Convert.ToBoolean(left).CompareTo(Convert.ToBoolean(right));
		}

		ThrowInvalidCast(left, right, "compare");
		return null;
	}

	public static object LessThan(object left, object right)
	{
		return (int)Compare(left, right) < 0;
	}

	public static object LessThanOrEqual(object left, object right)
	{
		return (int)Compare(left, right) <= 0;
	}

	public static object GreaterThan(object left, object right)
	{
		return (int)Compare(left, right) > 0;
	}

	public static object GreaterThanOrEqual(object left, object right)
	{
		return (int)Compare(left, right) >= 0;
	}

	/// <summary>
	/// Equality goes through the same numeric promotion, so int 1 and double 1.0 compare equal as
	/// doubles, and an int and a uint of the same value compare equal as Int64. Any pair that
	/// Compare has no case for throws before the cast.
	/// </summary>
	public static object Equal(object left, object right)
	{
		return (int)Compare(left, right) == 0;
	}

	public static object NotEqual(object left, object right)
	{
		return (int)Compare(left, right) != 0;
	}

    // Only for int's, uint's
    public static object BitwiseAnd(object left, object right)
	{
		// Only integer combined codes have cases; a pair involving a double combines to Double and
		// two bools to Boolean, so both throw. A bool with an int combines to Int32, so true & 3
		// yields 1.
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Int32:
				return Convert.ToInt32(left) & Convert.ToInt32(right);
			case TypeCode.UInt32:
				return Convert.ToUInt32(left) & Convert.ToUInt32(right);
			case TypeCode.Int64:
				return Convert.ToInt64(left) & Convert.ToInt64(right);
			case TypeCode.UInt64:
				return Convert.ToUInt64(left) & Convert.ToUInt64(right);
		}

		ThrowInvalidCast(left, right, "&");
		return null;
	}

    // Only for int's, uint's
    public static object BitwiseOr(object left, object right)
	{
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Int32:
				return Convert.ToInt32(left) | Convert.ToInt32(right);
			case TypeCode.UInt32:
				return Convert.ToUInt32(left) | Convert.ToUInt32(right);
			case TypeCode.Int64:
				return Convert.ToInt64(left) | Convert.ToInt64(right);
			case TypeCode.UInt64:
				return Convert.ToUInt64(left) | Convert.ToUInt64(right);
		}

		ThrowInvalidCast(left, right, "|");
		return null;
	}

    // Only for int's, uint's
    public static object BitwiseXor(object left, object right)
	{
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Int32:
				return Convert.ToInt32(left) ^ Convert.ToInt32(right);
			case TypeCode.UInt32:
				return Convert.ToUInt32(left) ^ Convert.ToUInt32(right);
			case TypeCode.Int64:
				return Convert.ToInt64(left) ^ Convert.ToInt64(right);
			case TypeCode.UInt64:
				return Convert.ToUInt64(left) ^ Convert.ToUInt64(right);
		}

		ThrowInvalidCast(left, right, "^");
		return null;
	}

    // Only for int's, uint's
    public static object OnesComplement(object left)
	{
		// Small integer types and char come out as int through the diagonal, so ~ on a byte 0
		// yields int -1.
		switch (GetCombinedTypeCode(left, left))
		{
			case TypeCode.Int32:
				return ~Convert.ToInt32(left);
			case TypeCode.UInt32:
				return ~Convert.ToUInt32(left);
			case TypeCode.Int64:
				return ~Convert.ToInt64(left);
			case TypeCode.UInt64:
				return ~Convert.ToUInt64(left);
		}

		ThrowInvalidCast(left, "|");
		return null;
	}

	public static object LogicalAnd(object left, object right)
	{
		// Both operand values are computed before this call, so the && here only skips converting
		// right, not evaluating it. Only a bool paired with a bool combines to Boolean, so bool &&
		// int throws.
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Boolean:
				return Convert.ToBoolean(left) && Convert.ToBoolean(right);
		}
		ThrowInvalidCast(left, right, "&&");
		return null;
	}

	public static object LogicalOr(object left, object right)
	{
		switch (GetCombinedTypeCode(left, right))
		{
			case TypeCode.Boolean:
				return Convert.ToBoolean(left) || Convert.ToBoolean(right);
		}
		ThrowInvalidCast(left, right, "||");
		return null;
	}

	public static object LogicalNot(object left)
	{
		switch (GetCombinedTypeCode(left, left))
		{
			case TypeCode.Boolean:
				return !Convert.ToBoolean(left);
		}
		ThrowInvalidCast(left, "!");
		return null;
	}

	public static object LeftShift(object left, object right)
	{
		// The shift count must itself combine to Int32 on the diagonal, so sbyte, byte, short,
		// ushort, char and int counts are accepted, while uint, long or bool counts throw. C#
		// masks the count: int and uint shifts use its low 5 bits and long and ulong shifts its
		// low 6 bits, so 1 << 33 on an int yields 2.
		if (GetCombinedTypeCode(right, right) == TypeCode.Int32)
		{
			switch (GetCombinedTypeCode(left, left))
			{
				case TypeCode.Int32:
					return Convert.ToInt32(left) << Convert.ToInt32(right);
				case TypeCode.UInt32:
					return Convert.ToUInt32(left) << Convert.ToInt32(right);
				case TypeCode.Int64:
					return Convert.ToInt64(left) << Convert.ToInt32(right);
				case TypeCode.UInt64:
					return Convert.ToUInt64(left) << Convert.ToInt32(right);
			}
		}
		ThrowInvalidCast(left, right, "<<");
		return null;
	}

	public static object RightShift(object left, object right)
	{
		// The Int32 and Int64 cases shift arithmetically and copy the sign bit, so -8 >> 1 is -4;
		// the UInt32 and UInt64 cases fill with zeros.
		if (GetCombinedTypeCode(right, right) == TypeCode.Int32)
		{
			switch (GetCombinedTypeCode(left, left))
			{
				case TypeCode.Int32:
					return Convert.ToInt32(left) >> Convert.ToInt32(right);
				case TypeCode.UInt32:
					return Convert.ToUInt32(left) >> Convert.ToInt32(right);
				case TypeCode.Int64:
					return Convert.ToInt64(left) >> Convert.ToInt32(right);
				case TypeCode.UInt64:
					return Convert.ToUInt64(left) >> Convert.ToInt32(right);
			}
		}
		ThrowInvalidCast(left, right, ">>");
		return null;
	}

	// Binary op
	public static object InvokeBinary(BinaryOperator op, object left, object right)
	{
		// (int)op indexes sm_binaryOps directly, so each BinaryOperator value below logical_not
		// must equal its position in that array, starting with logical_and at 0. Values at or
		// above logical_not throw ArgumentException.
		if (op >= 0 && op < BinaryOperator.logical_not)
			return sm_binaryOps[(int)op].Invoke(left, right);

		throw new ArgumentException();
	}

	// Unary op
	public static object InvokeUnary(BinaryOperator op, object right)
	{
		// Subtracting logical_not rebases the unary range to zero: logical_not selects LogicalNot
		// at 0, and the values after it select index 1 and then negate index 2, which holds only
		// while the three enum values are consecutive.
		if (op >= BinaryOperator.logical_not && op <= BinaryOperator.negate)
			return sm_unaryOps[(int)op - (int)BinaryOperator.logical_not].Invoke(right);

		throw new ArgumentException();
	}


	// Cache of binary op functions
	private static Func<object, object, object>[] sm_binaryOps
		= new Func<object, object, object>[]
			{
				LogicalAnd,			// BinaryOperator.logical_and
				LogicalOr,			// BinaryOperator.logical_or
				BitwiseAnd,	// BinaryOperator.binary_and
				BitwiseOr,		// BinaryOperator.binary_or
				BitwiseXor,	// BinaryOperator.exclusive_or
				Add,			// BinaryOperator.add
				Subtract,		// BinaryOperator.subtract
				Multiply,		// BinaryOperator.multiply
				Divide,		// BinaryOperator.divide
				Modulo,			// BinaryOperator.modulo
				LessThan,			// BinaryOperator.less
				LessThanOrEqual,	// BinaryOperator.less_equal
				GreaterThan,		// BinaryOperator.greater
				GreaterThanOrEqual,	// BinaryOperator.greater_equal
				Equal,		// BinaryOperator.equal
				NotEqual,		// BinaryOperator.not_equal
                LeftShift, // BinaryOperator.BinaryShiftLeft
                RightShift, // BinaryOperator.BinaryShiftRight
            };

	// Cache of typcode lookups
	static TypeCode[,] sm_cache = new TypeCode[18, 18]
		{
			/*                IsSByte	IsByte	IsInt16	IsUInt16	IsInt32	  IsUInt32	IsInt64	 IsUInt64	IsChar	IsDouble	IsSingle	IsBool	IsDecimal	IsDateTime	unused	IsString	IsEnum	IsNull */
			/*IsSByte     */{	TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int64, TypeCode.Int64, TypeCode.Int64, TypeCode.Int32, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsByte      */{	TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.UInt32, TypeCode.Int64, TypeCode.UInt64, TypeCode.Int32, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsInt16     */{	TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int64, TypeCode.Int64, TypeCode.Int64, TypeCode.Int32, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsUInt16    */{	TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.UInt32, TypeCode.Int64, TypeCode.UInt64, TypeCode.Int32, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsInt32     */{	TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int64, TypeCode.Int64, TypeCode.Int64, TypeCode.Int32, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsUInt32    */{	TypeCode.Int64, TypeCode.UInt32, TypeCode.Int64, TypeCode.UInt32, TypeCode.Int64, TypeCode.UInt32, TypeCode.Int64, TypeCode.UInt64, TypeCode.UInt32, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsInt64     */{	TypeCode.Int64, TypeCode.Int64, TypeCode.Int64, TypeCode.Int64, TypeCode.Int64, TypeCode.Int64, TypeCode.Int64, TypeCode.Int64, TypeCode.Int64, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsUInt64    */{	TypeCode.Int64, TypeCode.UInt64, TypeCode.Int64, TypeCode.UInt64, TypeCode.Int64, TypeCode.UInt32, TypeCode.Int64, TypeCode.UInt64, TypeCode.UInt64, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsChar      */{	TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.UInt32, TypeCode.Int64, TypeCode.UInt64, TypeCode.Int32, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsDouble    */{	TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsSingle    */{	TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Double, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsBool      */{	TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Int32, TypeCode.Boolean, TypeCode.Int32, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsDecimal   */{	TypeCode.Decimal, TypeCode.Decimal, TypeCode.Decimal, TypeCode.Decimal, TypeCode.Decimal, TypeCode.Decimal, TypeCode.Decimal, TypeCode.Decimal, TypeCode.Decimal, TypeCode.Decimal, TypeCode.Decimal, TypeCode.Int32, TypeCode.Decimal, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsDateTime  */{	TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Object, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*unused      */{	TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, },
			/*IsString    */{	TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.String, TypeCode.Empty, TypeCode.String, TypeCode.Empty, TypeCode.Empty, },
			/*IsEnum      */{	TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, },
			/*IsNull      */{	TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, TypeCode.Empty, },
		};

	// Cache of unary op functions
	private static Func<object, object>[] sm_unaryOps
		= new Func<object, object>[]
			{
				LogicalNot,			// BinaryOperator.logical_not
				OnesComplement,	// BinaryOperator.binary_not
				Negate,		// BinaryOperator.negate
			};
}
