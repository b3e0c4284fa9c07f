/// <summary>
/// Zero-based line and column position, shown one-based as text.
/// </summary>
internal struct LineColumn
{
	public int Line;
	public int Column;

	public override string ToString()
	{
		return string.Format(StringTable2.cca(-1951933300), Line + 1, Column + 1);
	}
}
