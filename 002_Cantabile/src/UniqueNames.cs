/*
 * Returns the title itself when the tester accepts it. Otherwise it strips any trailing number and
 * spaces and tries the remaining base with rising numbers until the tester accepts one. Example: a
 * rejected "Track 3" gives base "Track" and tries 4, then 5, and so on. "Track" with no number
 * starts at 2.
 */
using System;

internal static class UniqueNames
{
	public static string GenerateUniqueName( string title, Func<string, bool> tester )
	{
		if( tester( title ) )
		{
			return title;
		}

		int extension;
		string basename = BuildUniqueName( title, out extension );

		++extension;
		do
		{
			title = String.Format( ResourceStrings.byg( -1339225993 ), basename, extension++ );
		} while( !tester( title ) );

		return title;
	}

	private static string BuildUniqueName( string text, out int i )
	{
		i = 1;
		if( String.IsNullOrWhiteSpace( text ) )
		{
			// Null or blank text gives a null base and a counter of 1.
			return null;
		}

		int len = text.Length;
		while( ( len > 0 ) && Char.IsDigit( text[ len - 1 ] ) )
		{
			--len;
		}

		// No digits, or a digit run too large for an int, falls back to 1.
		if( !Int32.TryParse( text.Substring( len ), out i ) )
		{
			i = 1;
		}

		// Now backoff to the first non-space character, and return everything up to there...
		while( ( len > 0 ) && ( text[ len - 1 ] == ' ' ) )
		{
			len--;
		}

		return text.Substring( 0, len );
	}
}
