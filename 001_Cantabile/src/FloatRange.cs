/// <summary>
/// Pair of float bounds where 0 to 0 counts as the empty Zero range.
/// </summary>
public struct FloatRange
{
	public float Min;
	public float Max;

	public FloatRange(float x, float y)
	{
		this.Min = x;
		this.Max = y;
	}

	public static FloatRange Zero = new FloatRange(0, 0);

	public bool IsZero()
	{
		return this.Min == 0 && this.Max == 0;
	}
}
