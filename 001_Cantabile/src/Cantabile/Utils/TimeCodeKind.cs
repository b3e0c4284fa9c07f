/*
 * Kinds of time code value; Unknown is 0 and so is the default.
 */
namespace Cantabile.Utils
{
    public enum TimeCodeKind
    {
        Unknown = 0,
        Opaque = 1,
        RealTime = 2,
        MusicalTime = 3,
        Fraction = 4,
    }
}
