using System;
using System.Globalization;

namespace GuiKit.Forms
{
	/// <summary>
	/// A text field for a whole number between MinValue and MaxValue, with spinner arrows.
	/// Subclasses may show some values as words by overriding Format and Parse.
	/// </summary>
	public class IntegerField : TextField
	{
		int value;
		int minValue = int.MinValue;
		int maxValue = int.MaxValue;
		bool hideValueWhenDisabled;

		public IntegerField()
		{
			HasSpinner = true;
			ShowValue();
		}

		// Null means no bound on that side.
		public int? MinValue
		{
			get { return minValue == int.MinValue ? (int?)null : minValue; }
			set { minValue = value ?? int.MinValue; }
		}

		public int? MaxValue
		{
			get { return maxValue == int.MaxValue ? (int?)null : maxValue; }
			set { maxValue = value ?? int.MaxValue; }
		}

		/// <summary>
		/// The typed number when it reads, else the last good one.
		/// </summary>
		public int Value
		{
			get
			{
				int v;
				return Parse(Text, out v) ? v : value;
			}
			set
			{
				this.value = value;
				ShowValue();
			}
		}

		/// <summary>
		/// True when the text reads as a number within the range.
		/// </summary>
		public bool IsValid
		{
			get
			{
				int v;
				return Parse(Text, out v) && v >= minValue && v <= maxValue;
			}
		}

		/// <summary>
		/// Shows an empty field while the field is disabled.
		/// </summary>
		public bool HideValueWhenDisabled
		{
			get { return hideValueWhenDisabled; }
			set { hideValueWhenDisabled = value; ShowValue(); }
		}

		public override bool Enabled
		{
			get { return base.Enabled; }
			set
			{
				base.Enabled = value;
				ShowValue();
			}
		}

		void ShowValue()
		{
			Text = hideValueWhenDisabled && !Enabled ? string.Empty : Format(value);
		}

		public virtual string Format(int value)
		{
			return value.ToString(CultureInfo.CurrentCulture);
		}

		public virtual bool Parse(string s, out int result)
		{
			return int.TryParse((s ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out result);
		}

		public override void OnChanged()
		{
			int v;
			if (Parse(Text, out v))
				value = v;
			base.OnChanged();
		}

		/// <summary>
		/// Leaving the field shows the value again in its own format, kept within the range.
		/// </summary>
		protected override void OnKillFocus()
		{
			if (IsValid)
				Value = Value;
			base.OnKillFocus();
		}

		public override void OnSpinnerClick(int delta)
		{
			if (!Enabled || ReadOnly)
				return;
			long v = (long)Value + delta;
			Value = (int)Math.Max(minValue, Math.Min(maxValue, v));
			OnChanged();
		}
	}
}
