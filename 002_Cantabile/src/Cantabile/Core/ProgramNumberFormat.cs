/*
 * Names the available formatting styles for program numbers.
 */
namespace Cantabile.Core
{
    /// <summary>
    /// Four styles: SeparateBanks, CombinedBanks, Plain and ZeroPadded.
    /// </summary>
    internal enum ProgramNumberFormat
    {
        SeparateBanks,
        CombinedBanks,
        Plain,
        ZeroPadded
    }
}
