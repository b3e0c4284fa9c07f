/*
 * Evaluates arithmetic, comparison, bitwise, logical and shift operators on boxed values whose
 * types are known only at run time. The static constructor builds a 19 by 19 table once. The table
 * maps each pair of operand TypeCodes to the common type both sides are converted to. Each
 * operator switches on that type, converts both sides with Convert, applies the C# operator and
 * returns the boxed result. InvokeBinary and InvokeUnary pick a delegate by the integer value of
 * an OperandType, so reordering the delegate arrays changes which operator each value runs. A pair
 * of types an operator does not handle ends in an InvalidCastException naming the operator and
 * both runtime types.
 */
using System;

internal sealed class DynamicOperators
{
    /// <summary>
    /// Indexed by the two operands' TypeCode values; TypeCode runs from Empty (0) to String (18),
    /// hence 19 rows and columns, and the undefined code 17 simply maps to Empty.
    /// </summary>
    private static TypeCode[,] _PromotionTable;
    /// <summary>
    /// Slots 0 to 18, reached through InvokeBinary by (int)op.
    /// </summary>
    private static Func<object, object, object>[] _BinaryOperators;
    /// <summary>
    /// Slots 0 to 2, reached through InvokeUnary by (int)op minus 19.
    /// </summary>
    private static Func<object, object>[] _UnaryOperators;

    // The tables are filled once, in OperandType order.
    static DynamicOperators()
    {
        // Every pair is precomputed so GetCommonType is one array lookup per call instead of
        // rerunning Promote.
        _PromotionTable = new TypeCode[19, 19];
        for (var l = TypeCode.Empty; l <= TypeCode.String; l++)
            for (var r = TypeCode.Empty; r <= TypeCode.String; r++)
                _PromotionTable[(int)l, (int)r] = Promote(l, r);
        // InvokeBinary relies on this order: index 0 runs Add and index 18 runs RightShift, so
        // inserting or moving an entry shifts every operator after it.
        _BinaryOperators = new Func<object, object, object>[] { Add, Subtract, Multiply, Divide, Modulo, Compare, IsLess, IsLessOrEqual, IsGreater, IsGreaterOrEqual, IsEqual, IsNotEqual, And, Or, Xor, LogicalAnd, LogicalOr, LeftShift, RightShift };
        // Negate, OnesComplement and LogicalNot answer to op values 19, 20 and 21.
        _UnaryOperators = new Func<object, object>[] { Negate, OnesComplement, LogicalNot };
    }

    /// <summary>
    /// As C# promotes: anything with a String is a String, two Booleans stay Boolean, numbers go to
    /// Decimal, Double or Single when either side is one, small integers to Int32, and a signed
    /// integer with UInt32 or UInt64 to Int64. Any other pair is Empty, which the operators reject.
    /// </summary>
    private static TypeCode Promote(TypeCode l, TypeCode r)
    {
        // String is tested first, so a String paired with any code, even Object, promotes to
        // String; Add concatenates and Compare compares text, while the other operators throw.
        if (l == TypeCode.String || r == TypeCode.String)
            return TypeCode.String;
        if (l == TypeCode.Boolean && r == TypeCode.Boolean)
            return TypeCode.Boolean;
        // Char counts as a number here; Empty, Object, DBNull, DateTime and a Boolean mixed with a
        // number all give Empty.
        if (l < TypeCode.Char || l > TypeCode.Decimal || r < TypeCode.Char || r > TypeCode.Decimal)
            return TypeCode.Empty;
        // The order settles mixed wide pairs: Double with Decimal gives Decimal, and Single with
        // Double gives Double.
        foreach (var wide in new[] { TypeCode.Decimal, TypeCode.Double, TypeCode.Single })
            if (l == wide || r == wide)
                return wide;
        // Integer pairs take the larger code but never less than Int32: Byte (6) with UInt16 (8)
        // gives Int32 (9), and UInt32 with UInt64 gives UInt64.
        var max = (TypeCode)Math.Max(Math.Max((int)l, (int)r), (int)TypeCode.Int32);
        bool signed = l == TypeCode.SByte || l == TypeCode.Int16 || l == TypeCode.Int32 || l == TypeCode.Int64
            || r == TypeCode.SByte || r == TypeCode.Int16 || r == TypeCode.Int32 || r == TypeCode.Int64;
        // Example: SByte with UInt32 has max UInt32 and a signed side, so it becomes Int64; Int32
        // with UInt64 also gives Int64, while UInt32 with UInt32 stays UInt32.
        return signed && (max == TypeCode.UInt32 || max == TypeCode.UInt64) ? TypeCode.Int64 : max;
    }

    public static bool IsSpecialOperand(OperandType type)
    {
        return type == OperandType.LogicalAnd || type == OperandType.LogicalOr || type == OperandType.LogicalNot;
    }

    /// <summary>
    /// Always throws; callers still write return null after it because the compiler cannot tell
    /// that it never returns.
    /// </summary>
    private static void ThrowInvalidOperands(object left, object right, string op)
    {
        throw new InvalidCastException(string.Format("Operator '{0}' can't be applied to operands of type '{1}' and '{2}'", op, left.GetType(), right.GetType()));
    }

    private static void ThrowInvalidOperands(object operand, string op)
    {
        throw new InvalidCastException(string.Format("Operator '{0}' can't be applied to operand of type '{1}'", op, operand.GetType()));
    }

    /// <summary>
    /// A null operand throws NullReferenceException here, before any operator runs. An enum yields
    /// its underlying integer's code, and a type with no TypeCode of its own yields Object, which
    /// promotes to Empty.
    /// </summary>
    private static TypeCode GetCommonType(object left, object right)
    {
        TypeCode leftType = Type.GetTypeCode(left.GetType());
        TypeCode rightType = Type.GetTypeCode(right.GetType());
        return _PromotionTable[(int)leftType, (int)rightType];
    }

    public static object Add(object a, object b)
    {
        // The result is boxed as the promoted type, so two Bytes add to an Int32 and 1 plus 2.5f
        // gives a Single. A pair of Booleans promotes to Boolean but has no case here, so it
        // throws.
        switch (GetCommonType(a, b))
        {
            case TypeCode.Int32: return Convert.ToInt32(a) + Convert.ToInt32(b);
            case TypeCode.UInt32: return Convert.ToUInt32(a) + Convert.ToUInt32(b);
            case TypeCode.Int64: return Convert.ToInt64(a) + Convert.ToInt64(b);
            case TypeCode.UInt64: return Convert.ToUInt64(a) + Convert.ToUInt64(b);
            case TypeCode.Double: return Convert.ToDouble(a) + Convert.ToDouble(b);
            case TypeCode.Single: return Convert.ToSingle(a) + Convert.ToSingle(b);
            case TypeCode.Decimal: return Convert.ToDecimal(a) + Convert.ToDecimal(b);
            // Numbers become text through Convert.ToString in the current culture, so "x" plus 1.5
            // can give "x1,5" where the decimal separator is a comma.
            case TypeCode.String: return Convert.ToString(a) + Convert.ToString(b);
            default:
                ThrowInvalidOperands(a, b, "+");
                return null;
        }
    }

    public static object Subtract(object a, object b)
    {
        // This is the same promotion as in Add, but there is no String case, so a String operand
        // reaches the default and throws.
        switch (GetCommonType(a, b))
        {
            case TypeCode.Int32: return Convert.ToInt32(a) - Convert.ToInt32(b);
            case TypeCode.UInt32: return Convert.ToUInt32(a) - Convert.ToUInt32(b);
            case TypeCode.Int64: return Convert.ToInt64(a) - Convert.ToInt64(b);
            case TypeCode.UInt64: return Convert.ToUInt64(a) - Convert.ToUInt64(b);
            case TypeCode.Double: return Convert.ToDouble(a) - Convert.ToDouble(b);
            case TypeCode.Single: return Convert.ToSingle(a) - Convert.ToSingle(b);
            case TypeCode.Decimal: return Convert.ToDecimal(a) - Convert.ToDecimal(b);
            default:
                ThrowInvalidOperands(a, b, "-");
                return null;
        }
    }

    public static object Multiply(object a, object b)
    {
        switch (GetCommonType(a, b))
        {
            case TypeCode.Int32: return Convert.ToInt32(a) * Convert.ToInt32(b);
            case TypeCode.UInt32: return Convert.ToUInt32(a) * Convert.ToUInt32(b);
            case TypeCode.Int64: return Convert.ToInt64(a) * Convert.ToInt64(b);
            case TypeCode.UInt64: return Convert.ToUInt64(a) * Convert.ToUInt64(b);
            case TypeCode.Double: return Convert.ToDouble(a) * Convert.ToDouble(b);
            case TypeCode.Single: return Convert.ToSingle(a) * Convert.ToSingle(b);
            case TypeCode.Decimal: return Convert.ToDecimal(a) * Convert.ToDecimal(b);
            default:
                ThrowInvalidOperands(a, b, "*");
                return null;
        }
    }

    public static object Divide(object a, object b)
    {
        switch (GetCommonType(a, b))
        {
            // Integer cases truncate toward zero (7 / 2 gives 3) and throw DivideByZeroException
            // on a zero divisor, as Decimal does; Double and Single give infinity or NaN instead.
            case TypeCode.Int32: return Convert.ToInt32(a) / Convert.ToInt32(b);
            case TypeCode.UInt32: return Convert.ToUInt32(a) / Convert.ToUInt32(b);
            case TypeCode.Int64: return Convert.ToInt64(a) / Convert.ToInt64(b);
            case TypeCode.UInt64: return Convert.ToUInt64(a) / Convert.ToUInt64(b);
            case TypeCode.Double: return Convert.ToDouble(a) / Convert.ToDouble(b);
            case TypeCode.Single: return Convert.ToSingle(a) / Convert.ToSingle(b);
            case TypeCode.Decimal: return Convert.ToDecimal(a) / Convert.ToDecimal(b);
            default:
                ThrowInvalidOperands(a, b, "/");
                return null;
        }
    }

    public static object Modulo(object a, object b)
    {
        switch (GetCommonType(a, b))
        {
            // The remainder takes the sign of the left operand: -7 % 3 gives -1 and 7 % -3 gives
            // 1.
            case TypeCode.Int32: return Convert.ToInt32(a) % Convert.ToInt32(b);
            case TypeCode.UInt32: return Convert.ToUInt32(a) % Convert.ToUInt32(b);
            case TypeCode.Int64: return Convert.ToInt64(a) % Convert.ToInt64(b);
            case TypeCode.UInt64: return Convert.ToUInt64(a) % Convert.ToUInt64(b);
            case TypeCode.Double: return Convert.ToDouble(a) % Convert.ToDouble(b);
            case TypeCode.Single: return Convert.ToSingle(a) % Convert.ToSingle(b);
            case TypeCode.Decimal: return Convert.ToDecimal(a) % Convert.ToDecimal(b);
            default:
                ThrowInvalidOperands(a, b, "%");
                return null;
        }
    }

    public static object Negate(object a)
    {
        // Passing the operand as both sides reuses the table for a single value, so a Byte or
        // Int16 is negated as an Int32.
        switch (GetCommonType(a, a))
        {
            case TypeCode.Int32: return -Convert.ToInt32(a);
            // UInt32 is widened to Int64 first so the negative result fits: 5u gives -5L. UInt64
            // has no case and throws.
            case TypeCode.UInt32: return -(long)Convert.ToUInt32(a);
            case TypeCode.Int64: return -Convert.ToInt64(a);
            case TypeCode.Double: return -Convert.ToDouble(a);
            case TypeCode.Single: return -Convert.ToSingle(a);
            case TypeCode.Decimal: return -Convert.ToDecimal(a);
            default:
                ThrowInvalidOperands(a, "unary -");
                return null;
        }
    }

    public static object Compare(object a, object b)
    {
        // Returns the boxed int from CompareTo, whose sign gives the order; the comparison
        // operators below unbox it.
        switch (GetCommonType(a, b))
        {
            case TypeCode.Int32: return Convert.ToInt32(a).CompareTo(Convert.ToInt32(b));
            case TypeCode.UInt32: return Convert.ToUInt32(a).CompareTo(Convert.ToUInt32(b));
            case TypeCode.Int64: return Convert.ToInt64(a).CompareTo(Convert.ToInt64(b));
            case TypeCode.UInt64: return Convert.ToUInt64(a).CompareTo(Convert.ToUInt64(b));
            // Double and Single CompareTo put NaN below every number and equal to itself, so
            // IsEqual(NaN, NaN) is true here, unlike ==.
            case TypeCode.Double: return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
            case TypeCode.Single: return Convert.ToSingle(a).CompareTo(Convert.ToSingle(b));
            case TypeCode.Decimal: return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
            // Booleans order false before true.
            case TypeCode.Boolean: return Convert.ToBoolean(a).CompareTo(Convert.ToBoolean(b));
            // String.CompareTo compares by the current culture, not by ordinal.
            case TypeCode.String: return Convert.ToString(a).CompareTo(Convert.ToString(b));
            default:
                ThrowInvalidOperands(a, b, "compare");
                return null;
        }
    }

    public static object IsLess(object a, object b)
    {
        // Compare either returns an int or throws, so this unbox only ever sees an int.
        return (int)Compare(a, b) < 0;
    }

    public static object IsLessOrEqual(object a, object b)
    {
        return (int)Compare(a, b) <= 0;
    }

    public static object IsGreater(object a, object b)
    {
        return (int)Compare(a, b) > 0;
    }

    public static object IsGreaterOrEqual(object a, object b)
    {
        return (int)Compare(a, b) >= 0;
    }

    public static object IsEqual(object a, object b)
    {
        return (int)Compare(a, b) == 0;
    }

    public static object IsNotEqual(object a, object b)
    {
        return (int)Compare(a, b) != 0;
    }

    public static object And(object a, object b)
    {
        // Only integer common types are handled; Booleans, floating types and Decimal throw. Small
        // types come back as Int32: Byte 0x0F & 0x3C gives Int32 12.
        switch (GetCommonType(a, b))
        {
            case TypeCode.Int32: return Convert.ToInt32(a) & Convert.ToInt32(b);
            case TypeCode.UInt32: return Convert.ToUInt32(a) & Convert.ToUInt32(b);
            case TypeCode.Int64: return Convert.ToInt64(a) & Convert.ToInt64(b);
            case TypeCode.UInt64: return Convert.ToUInt64(a) & Convert.ToUInt64(b);
            default:
                ThrowInvalidOperands(a, b, "&");
                return null;
        }
    }

    public static object Or(object a, object b)
    {
        switch (GetCommonType(a, b))
        {
            case TypeCode.Int32: return Convert.ToInt32(a) | Convert.ToInt32(b);
            case TypeCode.UInt32: return Convert.ToUInt32(a) | Convert.ToUInt32(b);
            case TypeCode.Int64: return Convert.ToInt64(a) | Convert.ToInt64(b);
            case TypeCode.UInt64: return Convert.ToUInt64(a) | Convert.ToUInt64(b);
            default:
                ThrowInvalidOperands(a, b, "|");
                return null;
        }
    }

    public static object Xor(object a, object b)
    {
        switch (GetCommonType(a, b))
        {
            case TypeCode.Int32: return Convert.ToInt32(a) ^ Convert.ToInt32(b);
            case TypeCode.UInt32: return Convert.ToUInt32(a) ^ Convert.ToUInt32(b);
            case TypeCode.Int64: return Convert.ToInt64(a) ^ Convert.ToInt64(b);
            case TypeCode.UInt64: return Convert.ToUInt64(a) ^ Convert.ToUInt64(b);
            default:
                ThrowInvalidOperands(a, b, "^");
                return null;
        }
    }

    public static object OnesComplement(object a)
    {
        switch (GetCommonType(a, a))
        {
            // Example: ~5 gives -6 as an Int32, while ~5u gives 4294967290.
            case TypeCode.Int32: return ~Convert.ToInt32(a);
            case TypeCode.UInt32: return ~Convert.ToUInt32(a);
            case TypeCode.Int64: return ~Convert.ToInt64(a);
            case TypeCode.UInt64: return ~Convert.ToUInt64(a);
            default:
                ThrowInvalidOperands(a, "~");
                return null;
        }
    }

    public static object LogicalAnd(object a, object b)
    {
        // Both operands arrive already evaluated, so && here only skips converting b; only a pair
        // of Booleans passes.
        if (GetCommonType(a, b) == TypeCode.Boolean)
            return Convert.ToBoolean(a) && Convert.ToBoolean(b);

        ThrowInvalidOperands(a, b, "&&");
        return null;
    }

    public static object LogicalOr(object a, object b)
    {
        if (GetCommonType(a, b) == TypeCode.Boolean)
            return Convert.ToBoolean(a) || Convert.ToBoolean(b);

        ThrowInvalidOperands(a, b, "||");
        return null;
    }

    public static object LogicalNot(object a)
    {
        if (GetCommonType(a, a) == TypeCode.Boolean)
            return !Convert.ToBoolean(a);

        ThrowInvalidOperands(a, "!");
        return null;
    }

    public static object LeftShift(object a, object b)
    {
        // The count must promote to Int32 on its own. Char, SByte, Byte, Int16, UInt16 and Int32
        // qualify; an Int64 or unsigned count throws.
        if (GetCommonType(b, b) == TypeCode.Int32)
        {
            // The left side is promoted alone, so the result type follows the left operand only,
            // and a Byte shifts as an Int32.
            switch (GetCommonType(a, a))
            {
                // C# keeps only the low 5 bits of the count for 32-bit values and the low 6 for
                // 64-bit ones, so 1 << 33 gives 2 for an Int32.
                case TypeCode.Int32: return Convert.ToInt32(a) << Convert.ToInt32(b);
                case TypeCode.UInt32: return Convert.ToUInt32(a) << Convert.ToInt32(b);
                case TypeCode.Int64: return Convert.ToInt64(a) << Convert.ToInt32(b);
                case TypeCode.UInt64: return Convert.ToUInt64(a) << Convert.ToInt32(b);
            }
        }

        ThrowInvalidOperands(a, b, "shift");
        return null;
    }

    public static object RightShift(object a, object b)
    {
        if (GetCommonType(b, b) == TypeCode.Int32)
        {
            switch (GetCommonType(a, a))
            {
                // Int32 and Int64 shift arithmetically and keep the sign (-8 >> 1 gives -4); the
                // unsigned types shift in zeros.
                case TypeCode.Int32: return Convert.ToInt32(a) >> Convert.ToInt32(b);
                case TypeCode.UInt32: return Convert.ToUInt32(a) >> Convert.ToInt32(b);
                case TypeCode.Int64: return Convert.ToInt64(a) >> Convert.ToInt32(b);
                case TypeCode.UInt64: return Convert.ToUInt64(a) >> Convert.ToInt32(b);
            }
        }

        ThrowInvalidOperands(a, b, "shift");
        return null;
    }

    public static object InvokeBinary(OperandType op, object a, object b)
    {
        int index = (int)op;
        // The bounds cover the 19 binary entries; any other value throws ArgumentException with no
        // message.
        if (index >= 0 && index <= 18)
            return _BinaryOperators[index](a, b);

        throw new ArgumentException();
    }

    public static object InvokeUnary(OperandType op, object a)
    {
        int index = (int)op;
        // Values 19 to 21 map to slots 0 to 2, so (int)op 20 runs OnesComplement.
        if (index >= 19 && index <= 21)
            return _UnaryOperators[index - 19](a);

        throw new ArgumentException();
    }
}
