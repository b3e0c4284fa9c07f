/*
 * Small shared enums for comparison operators, latch and switch behaviour, transport state and
 * transport slave mode.
 */
namespace Cantabile.Core
{
	public enum ComparisonOperator
	{
		NotEqual = 0,
		Equal = 1,
		LessThan = 2,
		LessThanOrEqual = 3,
		GreaterThan = 4,
		GreaterThanOrEqual = 5,
    }

	public enum LatchMode
	{
		On,
		Off,
		Toggle,
	}

	public enum SwitchMode
	{
		Normal,
		Inverted,
		AutoRepeatFast,
		AutoRepeatSlow
	}

	/// <summary>
	/// Stopped is 0, so a default TransportState reads as stopped.
	/// </summary>
	public enum TransportState
	{
		Stopped = 0,
		Playing = 1,
		Paused = 2,
	}

	public enum TransportSlaveMode
	{
		None = 0,
		Realtime = 1,
		MusicalTime = 2,
	}
}
