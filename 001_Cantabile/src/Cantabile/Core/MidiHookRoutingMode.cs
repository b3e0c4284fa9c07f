/*
 * Three routing modes for a MIDI hook, implicitly numbered 0 to 2.
 */
namespace Cantabile.Core
{
	public enum MidiHookRoutingMode
	{
		Continue,
		Suppress,
		Blocking,
	}
}
