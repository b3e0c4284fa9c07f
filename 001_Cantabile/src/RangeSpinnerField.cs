/// <summary>
/// Integer text field with a spinner, clamped to [minimum, maximum]. In relative mode the value
/// seen by code is offset from minimum, while the text shows the absolute number. It starts at
/// 0..127, relative.
/// </summary>
internal sealed class RangeSpinnerField : GuiKit.Forms.TextField
	{
		private int minimum;
		private int maximum;
		private bool relative;
		private bool allowsEmpty;
		private Cantabile.ControllerKind controllerKind;
		public RangeSpinnerField()
		{
			Width = 60.0;
			base.HasSpinner = true;
			SetRange(0, 127, true);
		}

		public bool AllowsEmpty()
		{
			return allowsEmpty;
		}

		public void SetAllowsEmpty(bool value)
		{
			allowsEmpty = value;
		}

		public void SetRange(int min, int max, bool relativeToMin)
		{
			// The call does nothing when the bounds are unchanged, so calling again with only a
			// different relativeToMin leaves the relative flag as it was.
			if (minimum != min || maximum != max)
			{
				relative = relativeToMin;
				minimum = min;
				maximum = max;
				// The current text is re-read and redisplayed under the new bounds. For example,
				// text "200" with a 0..127 range becomes "127".
				DisplayValue(ParseValue());
			}
		}

		public override void OnSpinnerClick(int delta)
		{
			DisplayValue(ParseValue() + delta);
		}

		public Cantabile.ControllerKind GetControllerKind()
		{
			return controllerKind;
		}

		public void SetControllerKind(Cantabile.ControllerKind kind)
		{
			controllerKind = kind;
			SetRangeForKind(kind);
		}

		public void SetRangeForKind(Cantabile.ControllerKind kind)
		{
			ControllerHelpers.GetControllerRange(kind, out int min, out int max);
			SetRange(min, max, true);
		}

		public int ParseValue()
		{
			int num;
			// Unparsable text returns -1 when empty is allowed; otherwise it counts as 0 and is
			// then clamped.
			if (!int.TryParse(Text, out num))
			{
				if (AllowsEmpty())
				{
					return -1;
				}
				num = 0;
			}
			if (num < minimum)
			{
				num = minimum;
			}
			if (num > maximum)
			{
				num = maximum;
			}
			if (relative)
			{
				// For example, with range -64..63 in relative mode, text "10" yields 10 - (-64) =
				// 74.
				num -= minimum;
			}
			return num;
		}

		public void DisplayValue(int value)
		{
			// Any negative value shows the empty placeholder text when empty values are allowed.
			if (AllowsEmpty() && value < 0)
			{
				Text = Localizer.Localize(StringTable2.Get(-1952083527));
				return;
			}
			if (relative)
			{
				// This converts back to absolute: 74 + (-64) displays "10".
				value += minimum;
			}
			if (value < minimum)
			{
				value = minimum;
			}
			if (value > maximum)
			{
				value = maximum;
			}
			Text = value.ToString();
		}

		protected override void OnKillFocus()
		{
			// On losing focus, the text is normalized to the clamped value.
			DisplayValue(ParseValue());
			base.OnKillFocus();
		}
	}
