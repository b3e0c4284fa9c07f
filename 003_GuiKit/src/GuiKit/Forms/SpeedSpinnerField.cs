namespace GuiKit.Forms
{
	/// <summary>
	/// A number field for a playback speed factor, stepping by a tenth.
	/// </summary>
	public class SpeedSpinnerField : DoubleField
	{
		public SpeedSpinnerField()
		{
			Step = 0.1;
			Format = "0.00";
			DefaultValue = 1;
			Value = 1;
		}

		public void SetMinValue(double value)
		{
			MinValue = value;
		}

		public void SetMaxValue(double value)
		{
			MaxValue = value;
		}

		public void SetValue(double value)
		{
			Value = value;
		}

		public double GetValue()
		{
			return Value;
		}
	}
}
