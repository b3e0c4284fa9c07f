using System;

/// <summary>
/// Decibel text for the script functions.
/// </summary>
internal static class NumberFormatter
{
	public static double ToDb( double gain )
	{
		return 20 * Math.Log10( gain );
	}

	/// <summary>
	/// One decimal at most and a sign for gains above unity, e.g. "+3.5 dB" or "-6 dB"; levels at or
	/// below -100 dB (and NaN) give muteText.
	/// </summary>
	public static string FormatSignificant( double db, string muteText )
	{
		if( !( db > -100 ) )
		{
			return muteText;
		}
		return string.Format( Localizer.Translate( db > 0 ? "+{0:0.#} dB" : "{0:0.#} dB" ), db );
	}
}
