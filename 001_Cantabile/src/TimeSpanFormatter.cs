/*
 * Converts between a number of seconds and h:mm:ss.ff text using the invariant culture. For
 * example, 3723.5 formats as 1:02:03.50, and the detailed form gives 1:2:3.50.
 */
using System;
using System.Linq;
using System.Globalization;

static class TimeSpanFormatter
{
	public static string FormatTimeSpan(double time)
	{
		return TimeSpan.FromSeconds(time).ToString("h':'mm':'ss'.'ff", System.Globalization.CultureInfo.InvariantCulture);
	}

	public static string FormatTimeSpanDetailed(double time)
	{
		return TimeSpan.FromSeconds(time).ToString("h':'m':'s'.'ff", System.Globalization.CultureInfo.InvariantCulture);
	}


	// h:mm:ss.ff or mm:ss.ff
	public static bool TryParseTime(string str, out double time)
	{
		time = 0;
		str = str.Trim();

		// Must contain a colon and no spaces
		if (str.IndexOf(':') < 0 || str.IndexOf(' ') >= 0)
			return false;

		// Drop the minus sign of a leading -00:
		if (str.StartsWith("-00:"))
			str = str.Substring(1);

		// Split into parts and reverse
		var parts = str.Split(new char[] { ':' }).Reverse().ToArray();
		if (parts.Length > 3)
			return false;

		double seconds = 0;
		if (parts.Length >= 1 && !double.TryParse(parts[0], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out seconds))
			return false;

		int minutes = 0;
		if (parts.Length >= 2 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minutes))
			return false;

		int hours = 0;
		if (parts.Length >= 3 && !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out hours))
			return false;


		// The parts were reversed so seconds come first: "1:02:03.5" gives 1 * 3600 + 2 * 60 + 3.5
		// = 3723.5. NumberStyles.None rejects signs, so a negative time parses only as -00:ss, and
		// its sign is dropped.
		time = hours * 60 * 60 + minutes * 60 + seconds;
		return true;
	}
}
