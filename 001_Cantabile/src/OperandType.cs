/// <summary>
/// Operator of DynamicOperators: values 0 to 18 are the binary operators and 19 to 21 the unary
/// ones, in the order of the operator methods.
/// </summary>
internal enum OperandType
{
    Add,
    Subtract,
    Multiply,
    Divide,
    Modulo,
    Compare,
    Less,
    LessOrEqual,
    Greater,
    GreaterOrEqual,
    Equal,
    NotEqual,
    And,
    Or,
    Xor,
    LogicalAnd,
    LogicalOr,
    LeftShift,
    RightShift,
    Negate,
    OnesComplement,
    LogicalNot,
}
