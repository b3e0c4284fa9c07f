/// <summary>
/// Position of a note within its octave, C = 0. The sharps have no names: one step above a natural
/// note is its sharp.
/// </summary>
internal enum PitchClass
{
	nC = 0,
	nD = 2,
	nE = 4,
	nF = 5,
	nG = 7,
	nA = 9,
	nB = 11,
}
