/*
 * Multiprocessor mode choice; SafeMode is 0 and so is the default value.
 */
namespace Cantabile.Core
{
    public enum MultiProcessorMode
    {
        SafeMode = 0,
        Aggressive = 1,
    }
}
