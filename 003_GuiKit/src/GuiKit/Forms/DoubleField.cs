using System;
using System.Globalization;

namespace GuiKit.Forms
{
	/// <summary>
	/// A text field for a number, with spinner arrows that step it by Step within the range.
	/// </summary>
	public class DoubleField : TextField
	{
		double value;
		string format;

		public DoubleField()
		{
			Step = 1;
			HasSpinner = true;
			ShowValue();
		}

		public double? MinValue { get; set; }
		public double? MaxValue { get; set; }
		public double Step { get; set; }

		/// <summary>
		/// The value taken when the text does not read as a number.
		/// </summary>
		public double DefaultValue { get; set; }

		/// <summary>
		/// A composite format ("{0:0.0}") or a number format ("0.00"); null shows the plain number.
		/// </summary>
		public string Format
		{
			get { return format; }
			set { format = value; ShowValue(); }
		}

		public double Value
		{
			get
			{
				double v;
				return TryRead(Text, out v) ? Clamp(v) : DefaultValue;
			}
			set
			{
				this.value = value;
				ShowValue();
			}
		}

		public bool IsValid
		{
			get
			{
				double v;
				return TryRead(Text, out v) && v == Clamp(v);
			}
		}

		double Clamp(double v)
		{
			if (MinValue.HasValue && v < MinValue.Value)
				v = MinValue.Value;
			if (MaxValue.HasValue && v > MaxValue.Value)
				v = MaxValue.Value;
			return v;
		}

		static bool TryRead(string s, out double v)
		{
			s = (s ?? string.Empty).Trim();
			// Trailing text such as a unit or a percent sign is ignored.
			int end = s.Length;
			while (end > 0 && !char.IsDigit(s[end - 1]))
				end--;
			return double.TryParse(s.Substring(0, end), NumberStyles.Float, CultureInfo.CurrentCulture, out v);
		}

		protected string FormatValue(double v)
		{
			if (string.IsNullOrEmpty(format))
				return v.ToString(CultureInfo.CurrentCulture);
			return format.Contains("{") ? string.Format(CultureInfo.CurrentCulture, format, v) : v.ToString(format, CultureInfo.CurrentCulture);
		}

		void ShowValue()
		{
			Text = FormatValue(value);
		}

		public override void OnChanged()
		{
			double v;
			if (TryRead(Text, out v))
				value = v;
			base.OnChanged();
		}

		protected override void OnKillFocus()
		{
			Value = Value;
			base.OnKillFocus();
		}

		public override void OnSpinnerClick(int delta)
		{
			if (!Enabled || ReadOnly)
				return;
			// Steps land on multiples of Step.
			var v = Math.Round((Value + delta * Step) / Step) * Step;
			Value = Clamp(v);
			OnChanged();
		}
	}
}
