/*
 * Three MIDI clock sensitivity levels, with implicit values 0, 1 and 2 in declared order.
 */
namespace Cantabile.Core
{
    public enum MidiClockSensitivity
    {
        Sensitive,
        Balanced,
        Stable
    }
}
