/*
 * Enums for controller encoding, fade and pan placement, metronome sounds, tip categories,
 * keyboard capture, time format and mouse wheel modes; they are plain values with no behaviour of
 * their own.
 */
using System;

namespace Cantabile
{
	public enum ControllerEncoding
	{
		Absolute,
		AbsoluteWithJumpPrevention,
		RelativeMode1,
		RelativeMode2,
		RelativeMode3,
	}

	public enum FadePlacement
	{
		None = 0,
		RearBalance = 1,
		FrontBalance = 2,
		RearPan = 3,
		FrontPan = 4,
	}

	public enum PanPlacement
	{
		None = 0,
		LeftBalance = 1,
		RightBalance = 2,
		LeftPan = 3,
		RightPan = 4,
	}

	public enum MetronomeSoundsKind
	{
		Classic,		// VstGUI Metronome
		Modern,			// Better sounding clicks
		Custom,			// User supplied wave files
	}

	[Flags]
    public enum TipFlag
    {
        Routing = 0x01,
        Bindings = 0x02,
        Recordings = 0x08,
        SetList = 0x10,
        States = 0x20,
        ShowNotes= 0x40,
        /// <summary>
        /// All is 0x7b, the OR of 0x01, 0x02, 0x08, 0x10, 0x20 and 0x40, so it sets every named tip
        /// flag at once.
        /// </summary>
        All = 0x7b,
    }

	public enum KeyboardCaptureMode
	{
		Application,
		MainWindow,
        System,
        SystemCapturable,
	}

	public enum TimeFormat
	{
		Musical = 0,
		Realtime = 1,
	}

    public enum MouseWheelMode
    {
        Disabled = 0,
        Enabled = 1,
        OnlyWithKey = 2,
    }
}
