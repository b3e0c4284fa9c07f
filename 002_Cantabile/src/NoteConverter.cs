/*
 * Converts between note numbers 0 to 127 and names made of a letter, an optional sharp and a
 * signed octave, with OctaveOffset shifting how octaves are numbered. Parsing also accepts a plain
 * integer. Transpose and OffsetNote move a note by a relative amount and clamp the result to the
 * valid range. OffsetNote also accepts a translated word for "below the lowest note".
 */
using System;
using GuiKit;

internal static class NoteConverter
{
	public static int OctaveOffset = 1;
	private static String[] KeyNames = new string[] { ResourceStrings.byg( -1339220665 ), ResourceStrings.byg( -1339220657 ), ResourceStrings.byg( -1339220618 ), ResourceStrings.byg( -1339220610 ), ResourceStrings.byg( -1339227614 ), ResourceStrings.byg( -1339220631 ), ResourceStrings.byg( -1339220335 ), ResourceStrings.byg( -1339220328 ), ResourceStrings.byg( -1339220352 ), ResourceStrings.byg( -1339220341 ), ResourceStrings.byg( -1339220301 ), ResourceStrings.byg( -1339220294 ) };
	
	public static int ToNoteNumber(PitchClass key, int oct )
	{
		// With OctaveOffset 1, octave 4 gives (4 - 1 + 2) * 12 = 60 plus the pitch-class value;
		// GetOctave reverses this, and 60 / 12 + 1 - 2 gives 4 again.
		return ( oct - OctaveOffset + 2 ) * 12 + ( int )key;
	}

	public static int GetOctave(int val)
	{
		return val / 12 + OctaveOffset - 2;
	}

	public static PitchClass GetPitchClass(int val)
	{
		return (PitchClass)( val % 12 );
	}

	public static bool TryParseNote( StringPointer data, out int Result )
	{
		data.SkipWhiteSpace();

		int intresult = 60;
		int position = data.Position;

		if( !data.ParseInt( ref intresult ) )
		{
			PitchClass key;
			switch( Char.ToUpper( data[ 0 ] ) )
			{
				case 'A': key = PitchClass.nA; break;
				case 'B': key = PitchClass.nB; break;
				case 'C': key = PitchClass.nC; break;
				case 'D': key = PitchClass.nD; break;
				case 'E': key = PitchClass.nE; break;
				case 'F': key = PitchClass.nF; break;
				case 'G': key = PitchClass.nG; break;
				default:
					data.Position = position;
					Result = 0;
					return false;
			}
			data++;

			if( data[ 0 ] == '#' )
			{
				// A sharp raises the pitch class by one step before the octave is read.
				++key;
				++data;
			}

			// A leading '-' negates the octave that follows, and a '+' is skipped.
			int sign = 1;
			if( data[ 0 ] == '-' )
			{
				sign = -1;
				++data;
			}

			if( data[ 0 ] == '+' )
			{
				++data;
			}

			int oct = Int32.MaxValue;
			if( !data.ParseInt( ref oct ) )
			{
				// Once a valid letter has been read, a missing octave throws instead of returning
				// false.
				throw new InvalidOperationException( Localizer.Translate( ResourceStrings.byg( -1339220318 ) ) );
			}

			intresult = ToNoteNumber(key, oct * sign);
		}

		// Numbers and names alike must land in 0 to 127. Otherwise the position is restored and
		// false is returned.
		if( ( intresult < 0 ) || ( intresult > 127 ) )
		{
			data.Position = position;
			Result = 0;
			return false;
		}

		Result = intresult;
		return true;
	}

	public static int ParseNote(string val)
	{
		int Result;
		if( !TryParseNote( new StringPointer( val ), out Result ) )
		{
			throw new InvalidOperationException( Localizer.Translate( ResourceStrings.byg( -1339220318 ) ) );
		}

		return Result;
	}

	public static string FormatNoteName( int note )
	{
		if( ( note < 0 ) || ( note > 127 ) )
		{
			return string.Empty;
		}

		return String.Format( ResourceStrings.byg( -1339220261 ), KeyNames[ ( int )GetPitchClass( note ) ], GetOctave( note ) );
	}

	public static string DescribeNote(int coord)
	{
		return String.Format( ResourceStrings.byg( -1339220282 ), coord, FormatNoteName( coord ) );
	}

	public static string Transpose( string prev, int rel )
	{
		int basis = 60;
		try
		{
			// When parsing throws, the addition never runs, so unparsable text yields note 60
			// without rel applied.
			basis = ParseNote( prev ) + rel;
		}
		catch
		{
			//Ignored...
		}

		if( basis < 0 )
		{
			basis = 0;
		}

		if( basis > 127 )
		{
			basis = 127;
		}

		return DescribeNote( basis );
	}

	public static string OffsetNote( string prev, int rel )
	{
		int basis = 60;
		// Empty text or the translated word counts as -1, one below note 0. In that case rel 1
		// gives note 0, while a result below 0 returns the word.
		if( ( String.Compare( prev, Localizer.Translate( ResourceStrings.byg( -1339224768 ) ), true ) == 0 ) || ( String.IsNullOrEmpty( prev ) ) )
		{
			basis = -1;
		}
		else
		{
			try
			{
				// Unlike Transpose, unparsable text here keeps 60 and still has rel added.
				basis = ParseNote( prev );
			}
			catch
			{
			}
		}

		basis += rel;

		if( basis < 0 )
		{
			return Localizer.Translate( ResourceStrings.byg( -1339224768 ) );
		}

		if( basis > 127 )
		{
			basis = 127;
		}

		return DescribeNote( basis );
	}
}
