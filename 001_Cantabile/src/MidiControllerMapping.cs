/*
 * Settings record for one MIDI controller mapping, each field exposed to configuration under its
 * Configurable attribute name.
 */
using Cantabile.Core;

internal sealed class MidiControllerMapping
{
	[Configurable("channel")]
	public int Channel;

	[Configurable("kind")]
	public MidiControllerEventKind Kind;

	[Configurable("controller")]
	public int Controller;

	[Configurable("value")]
	public int Value;

	[Configurable("routingMode")]
	public MidiHookRoutingMode RoutingMode;

	[Configurable("sortOrder1")]
	public int SortOrder1;

	[Configurable("sortOrder2")]
	public int SortOrder2;
}
