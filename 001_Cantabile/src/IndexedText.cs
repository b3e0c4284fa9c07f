/*
 * A plain value pair of an integer index and a text string.
 */
using System;

public struct IndexedText
{
	public int Index;
	public string Text;

	public IndexedText(int index, string text)
	{
		Index = index;
		Text = text;
	}
}
