namespace PetaJson
{
	/// <summary>
	/// The kind of the literal a reader is positioned on. Integers written with '-' are signed,
	/// other integers unsigned; a '.' or exponent makes a floating-point number.
	/// </summary>
	public enum LiteralKind
	{
		String,
		Null,
		True,
		False,
		SignedInteger,
		UnsignedInteger,
		FloatingPoint,
	}
}
