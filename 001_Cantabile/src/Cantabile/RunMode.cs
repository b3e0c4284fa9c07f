/*
 * Run states in the order Unloaded 0, Suspended 1 and Running 2.
 */
namespace Cantabile
{
    public enum RunMode
    {
        Unloaded,
        Suspended,
        Running,
    }
}
