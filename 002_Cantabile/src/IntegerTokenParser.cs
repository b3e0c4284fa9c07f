using System;

internal static class IntegerTokenParser
{
	/// <summary>
	/// When the text starts with a resource-defined prefix, one leading character is dropped; the
	/// rest is parsed as an int, and failure returns -1.
	/// </summary>
	public static int ParseIntegerToken( string GraphTitle )
	{
		if( GraphTitle.StartsWith( ResourceStrings.byg( -1339226210 ) ) )
		{
			GraphTitle = GraphTitle.Substring( 1 );
		}

		int Result;
		if( int.TryParse( GraphTitle, out Result ) )
		{
			return Result;
		}

		return -1;
	}
}
