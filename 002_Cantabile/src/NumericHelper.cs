/*
 * Formats seconds as time-span text using resource-defined formats, and parses colon-separated
 * times back into seconds.
 */
using System;
using System.Linq;
using System.Globalization;

internal static class NumericHelper
{
	public static string FormatSeconds( double val )
	{
		return TimeSpan.FromSeconds( val ).ToString( ResourceStrings.byg( -1339221795 ), CultureInfo.InvariantCulture );
	}

	public static string FormatSecondsPrecise( double val )
	{
		return TimeSpan.FromSeconds( val ).ToString( ResourceStrings.byg( -1339221773 ), CultureInfo.InvariantCulture );
	}

	public static bool TryParseTime( string val, out double Result )
	{
		Result = 0.0;
		
		val = val.Trim();

		// We only want to convert items that have a ':' in them, and don't contain spaces:
		if( ( val.IndexOf( ':' ) < 0 ) || ( val.IndexOf( ' ' ) >= 0 ) )
		{
			return false;
		}

		// When the text starts with a resource-defined prefix, one leading character is dropped.
		if( val.StartsWith( ResourceStrings.byg( -1339221790 ) ) )
		{
			val = val.Substring( 1 );
		}

		// Reversed so index 0 is seconds, 1 minutes and 2 hours: "1:02:03.5" gives 3600 + 120 +
		// 3.5 = 3723.5.
		string[] parts = val.Split( new char[] { ':' } ).Reverse().ToArray();
		if( parts.Length > 3 )
		{
			return false;
		}

		double seconds = 0;
		// Seconds may have a decimal point but no sign. Minutes and hours must be plain digits and
		// are not capped, so "90:00" gives 5400.
		if( ( parts.Length >= 1 ) && ( !double.TryParse( parts[ 0 ], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out seconds ) ) )
		{
			return false;
		}

		int minutes = 0;
		if( ( parts.Length >= 2 ) && ( !int.TryParse( parts[ 1 ], NumberStyles.None, CultureInfo.InvariantCulture, out minutes ) ) )
		{
			return false;
		}

		int hours = 0;
		if( ( parts.Length >= 3 ) && ( !int.TryParse( parts[ 2 ], NumberStyles.None, CultureInfo.InvariantCulture, out hours ) ) )
		{
			return false;
		}

		Result = ( hours * 60 * 60 ) + ( minutes * 60 ) + seconds;

		return true;
	}
}
