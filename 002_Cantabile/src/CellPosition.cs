/*
 * Zero-based row and column pair; ToString shows both one-based.
 */
using System;

internal struct CellPosition
{
	public int Row;
	public int Column;

	public override string ToString()
	{
		return String.Format( ResourceStrings.byg( -1339228142 ), Row + 1, Column + 1 );
	}
}
