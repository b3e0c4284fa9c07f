/// <summary>
/// Operators of template expressions. The binary ones (below logical_not) index
/// DynamicOperators2's binary table in this order; logical_not, binary_not and negate index its
/// unary table. The second names are the parser's spellings of the same operators.
/// </summary>
internal enum BinaryOperator
{
    logical_and,
    logical_or,
    binary_and,
    binary_or,
    exclusive_or,
    add,
    subtract,
    multiply,
    divide,
    modulo,
    less,
    less_equal,
    greater,
    greater_equal,
    equal,
    not_equal,
    BinaryShiftLeft,
    BinaryShiftRight,
    logical_not,
    binary_not,
    negate,
    na,

    bitwise_and = binary_and,
    bitwise_or = binary_or,
    bitwise_xor = exclusive_or,
    bitwise_not = binary_not,
    modulus = modulo,
    shl = BinaryShiftLeft,
    shr = BinaryShiftRight,
    compare_eq = equal,
    compare_ne = not_equal,
    compare_lt = less,
    compare_le = less_equal,
    compare_gt = greater,
    compare_ge = greater_equal,
}
