/*
 * Converts between decibels and linear gain, formats decibel values as display text, and parses
 * typed decibel or percentage text with a +50 dB ceiling.
 */
using System;

using GuiKit;

internal static class DecibelConverter
{
	public static double DbToGain(double db)
	{
		// At or below -60 dB the gain is exactly 0. Otherwise -6 dB gives 10^(-0.3), about 0.501.
		if (db <= -60.0)
		{
			return 0.0;
		}
		return Math.Pow(10.0, db / 20.0);
	}

	public static double GainToDb(double gain)
	{
		return 20.0 * Math.Log10(gain);
	}

	public static string FormatDecibels(double db, string silentText)
	{
		// GainToDb(0.00001) is -100 dB, so anything at or below that shows silentText. This
		// includes the negative infinity that GainToDb(0) yields.
		if (db <= GainToDb(0.00001))
		{
			return silentText;
		}
		if (db <= 0.0)
		{
			return string.Format(Localizer.Localize("{0:0.#} dB"), db);
		}
		return string.Format(Localizer.Localize("+{0:0.#} dB"), db);
	}

	public static string FormatDecibelsCompact(double db, string silentText)
	{
		if (db <= GainToDb(0.00001))
		{
			return silentText;
		}
		if (db <= 0.0)
		{
			return string.Format(Localizer.Localize("{0:0.#} dB"), db);
		}
		return string.Format(Localizer.Localize("+{0:0.#} dB"), db);
	}

	public static bool TryParseDecibels(string text, out double db)
	{
		if (text.Contains("%"))
		{
			text = text.Replace("%", string.Empty).Trim().ToLower();
			if (!double.TryParse(text, out double percent))
			{
				db = 0.0;
				return false;
			}
			// Percent means linear gain, so "50%" gives 0.5, about -6.02 dB.
			percent /= 100.0;
			db = GainToDb(percent);
		}
		else
		{
			text = text.ToLower().Replace("db", string.Empty).Trim();
			// Text that held only the unit, or nothing, parses as 0 dB and succeeds.
			if (string.IsNullOrWhiteSpace(text))
			{
				db = 0.0;
				return true;
			}
			if (text == Localizer.Localize("INF").ToLower() || text == "\ue5a5")
			{
				db = GainToDb(0.0);
				return true;
			}
			if (!double.TryParse(text, out db))
			{
				db = 0.0;
				return false;
			}
		}
		// Values over +50 dB are clamped to 50, but the method still reports failure.
		if (db > 50.0)
		{
			db = 50.0;
			return false;
		}
		return true;
	}

	public static float FaderToGain(float position)
	{
		if (position < 0.5f)
		{
			return position * 2f;
		}
		// The lower half of the travel maps linearly to gain 0..1 and the upper half to 1..5;
		// position 0.75 gives 1 + 0.25 × 8 = 3.
		return (float)(1.0 + (double)(position - 0.5f) * 8.0);
	}
}
