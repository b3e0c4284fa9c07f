/*
 * Program number display formats with explicit values 0 to 3; SeparateBanks is the default.
 */
namespace Cantabile.Core
{
	public enum ProgramNumberFormat
	{
        SeparateBanks = 0,
        CombinedBanks = 1,
        Plain = 2,
        ZeroPadded = 3,
	}
}
