/// <summary>
/// Tracks a level and a trend. Each Update takes the residual between the input and the current
/// level, then advances the level by residual × √2·a plus the trend, and the trend by residual ×
/// a², where a comes from SetSmoothing. GetSmoothed returns the level from before the latest
/// update.
/// </summary>
sealed class SmoothingFilter
{
	double sum;
	double correction;
	double t;
	double cb;
	double threshold1, threshold2;

	public SmoothingFilter()
	{
		correction = 0.0;
	}

	public void SetSmoothing(double initialValue)
	{
		threshold1 = 1.4142135623730950488016887242097 * initialValue;
		threshold2 = initialValue * initialValue;
	}

	public void Initialize(double arg, double oldSum)
	{
		sum = arg;
		correction = arg + oldSum;
		t = oldSum;
		cb = 0.0;
	}

	public void Update(double value)
	{
		sum = correction;
		cb = value - correction;
		correction = (correction + cb * threshold1) + t;
		t += cb * threshold2;
	}

	public double GetSmoothed() { return sum; }
	public double GetLevel() { return correction; }
	public double GetResidual() { return cb; }
	public double GetTrend() { return t; }

}
