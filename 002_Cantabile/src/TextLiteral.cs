using System;

/// <summary>
/// Container class for pattern text, used when assembling binary payloads.
/// </summary>
internal sealed class TextLiteral
{
	public TextLiteral( String text )
	{
		mText = text;
	}

	public override string ToString()
	{
		// Display form only; the encoder uses GetText.
		return String.Format( ResourceStrings.byg( -1339227068 ), mText );
	}

	public String GetText()
	{
		return mText;
	}

	private String mText;
}
