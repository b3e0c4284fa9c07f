/*
 * Describes one MIDI control event as a packed struct and gathers static per-kind rules that
 * callers use to label, range-check and classify events of each MidiControllerEventKind. Most
 * methods are a switch on the kind with a fallback for unlisted kinds that returns null, 0, false
 * or true depending on the method, so a new enum member needs a decision in each switch. Display
 * names come from a static table indexed by the enum's integer value. Value formatting defers to
 * note-name, program-number and position helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

using Cantabile.Core;

/// <summary>
/// Pack = 1 lays the six fields out in declaration order with no padding, so reordering or resizing
/// fields changes the binary layout.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct MidiControllerEventInfo 
{
	public MidiControllerEventKind Kind;
	public uint Channel;
	public int Number;
	public int Value;
	public int LowLimit;
	public int HighLimit;

	/// <summary>
	/// Indexed by (int)kind in GetDisplayText and GetKindName, so entry order must match the enum's
	/// numeric values. The array is built once at type initialization, so the localized names are
	/// those in effect at that moment.
	/// </summary>
	static string[] s_KindName = new string[]
	{
		"Controller",
		Localizer.Localize("Note"),
		Localizer.Localize("PitchBend"),
		Localizer.Localize("NoteOff"),
		Localizer.Localize("ProgramChange"),
		Localizer.Localize("BankedProgramChange"),
		Localizer.Localize("SongSelect"),
		Localizer.Localize("RpnCoarse"),
		Localizer.Localize("RpnFine"),
		Localizer.Localize("NRpnCoarse"),
		Localizer.Localize("NRpnFine"),
		Localizer.Localize("ChannelPressure"),
		Localizer.Localize("ClockStart"),
		Localizer.Localize("ClockContinue"),
		Localizer.Localize("ClockStop"),
		Localizer.Localize("NoteSwitch"),
		Localizer.Localize("ControllerButton"),
		Localizer.Localize("ControllerNonEdgeButton"),
		Localizer.Localize("ControllerSwitch"),
		Localizer.Localize("FineController"),
		Localizer.Localize("MmcStop"),
		Localizer.Localize("MmcPlay"),
		Localizer.Localize("MmcDeferredPlay"),
		Localizer.Localize("MmcFastForward"),
		Localizer.Localize("MmcRewind"),
		Localizer.Localize("MmcRecordPunchIn"),
		Localizer.Localize("MmcRecordPunchOut"),
		Localizer.Localize("MmcRecordReady"),
		Localizer.Localize("MmcPause"),
		Localizer.Localize("MmcEject"),
		Localizer.Localize("MmcChase"),
		Localizer.Localize("MmcReset"),
		Localizer.Localize("SysEx"),
		Localizer.Localize("MasterVolume"),
		Localizer.Localize("MasterBalance")
	};


	public override string ToString()
	{
		return string.Format("{0} port={1}, data=0x{2:X}, channel={3}, value={4}, spare={5}", Kind, Channel, Number, Value, LowLimit, HighLimit);
	}

	/// <summary>
	/// Shows the kind name, then two spaces and the Channel field labelled Port, such as the name
	/// followed by "  Port: 2".
	/// </summary>
	public string GetDisplayText()
	{
		var sb = new System.Text.StringBuilder();
		sb.Append(s_KindName[(int)Kind]);
		sb.AppendFormat("  Port: {0}", Channel);
		return sb.ToString();
	}

	/// <summary>
	/// Out-of-range kinds, such as a cast from -1 or any value at or past the table length, fall
	/// back to "Unknown" instead of throwing.
	/// </summary>
	public static string GetKindName(MidiControllerEventKind kind)
	{
		var ki = (int)kind;
		if (ki >= 0 && ki < s_KindName.Length)
			return s_KindName[ki];
		return "Unknown";
	}

	/// <summary>
	/// Returns the selectable values for a kind, or null when the kind has no fixed list.
	/// </summary>
	public static IEnumerable<int> GetValueRange(MidiControllerEventKind kind, bool isBanked)
	{
		switch (kind)
		{
			case MidiControllerEventKind.Controller:
			case MidiControllerEventKind.NoteSwitch:
			case MidiControllerEventKind.ControllerButton:
			case MidiControllerEventKind.ControllerNonEdgeButton:
			case MidiControllerEventKind.ControllerSwitch:
				{
					return Enumerable.Range(0, 128);
				}

			case MidiControllerEventKind.Note:
			case MidiControllerEventKind.NoteOff:
				{
					// Range(-1, 129) yields -1 through 127; the leading -1 is the value
					// FormatValue renders as the Any/All wildcard for notes.
					return Enumerable.Range(-1, 129);
				}

			case MidiControllerEventKind.ProgramChange:
				{
					// Banked program changes have no enumerable list, so callers get null here as
					// they do for unlisted kinds.
					if (isBanked)
						return null;
					return Enumerable.Range(-1, 129);
				}

			case MidiControllerEventKind.SongSelect:
				{
					return Enumerable.Range(-1, 129);
				}

			case MidiControllerEventKind.FineController:
				{
					// Range(0, 32) yields 0 through 31, matching GetValueCount's 32 for this kind.
					return Enumerable.Range(0, 32);
				}
		}

		return null;
	}

	/// <summary>
	/// oneBased chooses between two wildcard labels for notes and returns null for program, song
	/// and banked kinds; unlisted kinds also return null.
	/// </summary>
	public static string FormatValue(MidiControllerEventKind kind, int dataValue, bool oneBased)
	{
		switch (kind)
		{
			case MidiControllerEventKind.Controller:
			case MidiControllerEventKind.ControllerButton:
			case MidiControllerEventKind.ControllerNonEdgeButton:
			case MidiControllerEventKind.ControllerSwitch:
			case MidiControllerEventKind.FineController:
				{
					return string.Format("{0}", dataValue);
				}

			case MidiControllerEventKind.RpnCoarse:
			case MidiControllerEventKind.RpnFine:
			case MidiControllerEventKind.NRpnCoarse:
			case MidiControllerEventKind.NRpnFine:
				{
					return MidiPosition.FormatPosition(dataValue);
				}

			case MidiControllerEventKind.Note:
			case MidiControllerEventKind.NoteOff:
			case MidiControllerEventKind.NoteSwitch:
				{
					// A negative value is the wildcard: oneBased gives the Any label, otherwise
					// All. A value of 60 instead formats as "60" followed by its note name in
					// parentheses.
					if (dataValue < 0)
					{
						if (oneBased)
							return Strings.MidiMessages_Any;
						else
							return Strings.MidiMessages_All;
					}
					else
					{
						return string.Format("{0} ({1})", dataValue, NoteNameFormatter.GetNoteName(dataValue));
					}
				}

			case MidiControllerEventKind.ProgramChange:
			case MidiControllerEventKind.SongSelect:
				{
					if (oneBased)
						return null;

					if (dataValue < 0)
						return Strings.MidiMessages_All;

					// Non-negative values are shifted by
					// ProgramNumberConverter.ProgramNumberOffset before display, so the text
					// differs from the stored number unless that offset is zero.
					return string.Format("{0}", dataValue + ProgramNumberConverter.ProgramNumberOffset);
				}

			case MidiControllerEventKind.BankedProgramChange:
				{
					if (oneBased)
						return null;

					return PositionCodec.FormatPosition(dataValue, false);
				}
		}

		return null;
	}

	/// <summary>
	/// True for the coarse and fine variants of both RPN and NRPN kinds.
	/// </summary>
	public static bool IsRegisteredParameter(MidiControllerEventKind kind)
	{
		switch (kind)
		{
			case MidiControllerEventKind.RpnCoarse:
			case MidiControllerEventKind.RpnFine:
			case MidiControllerEventKind.NRpnCoarse:
			case MidiControllerEventKind.NRpnFine:
				{
					return true;
				}
		}

		return false;
	}

	/// <summary>
	/// Only Controller, Note, NoteOff and ProgramChange qualify; SongSelect, BankedProgramChange
	/// and the button or switch kinds do not.
	/// </summary>
	public static bool IsControllerLike(MidiControllerEventKind kind)
	{
		if (kind == MidiControllerEventKind.Controller || kind == MidiControllerEventKind.NoteOff || kind == MidiControllerEventKind.Note || kind == MidiControllerEventKind.ProgramChange)
			return true;
		return false;
	}


	/// <summary>
	/// For Note and NoteOff the answer depends on the qualifier: 64 gives true, while a negative
	/// wildcard gives false. Program, song and unlisted kinds give true; the listed continuous
	/// kinds and the two switch kinds give false.
	/// </summary>
	public static bool IsNoteNumberRelevant(MidiControllerEventKind kind, int dataQualifierValue)
	{
		switch (kind)
		{
			case MidiControllerEventKind.Controller:
			case MidiControllerEventKind.PitchBend:
			case MidiControllerEventKind.ChannelPressure:
			case MidiControllerEventKind.NoteSwitch:
			case MidiControllerEventKind.ControllerSwitch:
			case MidiControllerEventKind.FineController:
			case MidiControllerEventKind.RpnCoarse:
			case MidiControllerEventKind.RpnFine:
			case MidiControllerEventKind.NRpnCoarse:
			case MidiControllerEventKind.NRpnFine:
			case MidiControllerEventKind.MasterVolume:
			case MidiControllerEventKind.MasterBalance:
				{
					return false;
				}

			case MidiControllerEventKind.Note:
			case MidiControllerEventKind.NoteOff:
				{
					return dataQualifierValue >= 0;
				}


			case MidiControllerEventKind.ProgramChange:
			case MidiControllerEventKind.BankedProgramChange:
			case MidiControllerEventKind.SongSelect:
				{
					return true;
				}
		}

		return true;
	}

	/// <summary>
	/// Only a Note with qualifier 0 gets the lowest-note label; NoteOff with 0 and every other case
	/// print the plain number.
	/// </summary>
	public static string FormatNumber(MidiControllerEventKind kind, int dataQualifierValue)
	{
		if (kind == MidiControllerEventKind.Note && dataQualifierValue == 0)
			return Strings.MidiMessages_LowestNote;

		return dataQualifierValue.ToString();
	}

	/// <summary>
	/// Returns 0 where the value is fixed, 1 for the two switch kinds, 128 for 7-bit ranges and
	/// 16384 (128 × 128) for 14-bit ranges. Several kinds switch between 0 and a range depending on
	/// whether dataValue is a negative wildcard.
	/// </summary>
	public static int GetResolution(MidiControllerEventKind kind, int dataValue)
	{
		switch (kind)
		{
			case MidiControllerEventKind.ControllerButton:
			case MidiControllerEventKind.ControllerNonEdgeButton:
			case MidiControllerEventKind.SysEx:
				{
					return 0;
				}

			case MidiControllerEventKind.NoteSwitch:
			case MidiControllerEventKind.ControllerSwitch:
				{
					return 1;
				}

			case MidiControllerEventKind.Controller:
			case MidiControllerEventKind.ChannelPressure:
			case MidiControllerEventKind.RpnCoarse:
			case MidiControllerEventKind.NRpnCoarse:
				{
					return 128;
				}

			case MidiControllerEventKind.Note:
				{
					return 128;
				}

			case MidiControllerEventKind.NoteOff:
				{
					// NoteOff gives 128 only for a negative value, while Note gives 128 whatever
					// dataValue is.
					if (dataValue < 0)
						return 128;
					else
						return 0;
				}

			case MidiControllerEventKind.ProgramChange:
			case MidiControllerEventKind.SongSelect:
				{
					// A fixed program or song number (0 or more) gives 0; a negative wildcard
					// gives 128.
					if (dataValue >= 0)
						return 0;
					else
						return 128;
				}

			case MidiControllerEventKind.PitchBend:
			case MidiControllerEventKind.FineController:
			case MidiControllerEventKind.RpnFine:
			case MidiControllerEventKind.NRpnFine:
			case MidiControllerEventKind.MasterVolume:
			case MidiControllerEventKind.MasterBalance:
				{
					return 16384;
				}

			case MidiControllerEventKind.BankedProgramChange:
				{
					// A negative value returns the full 2097152 (128 × 128 × 128) range.
					if (dataValue < 0)
						return 2097152;

					// The mask tests bit 0x80 in each of the three low bytes: 0x000180 ANDs to
					// 0x80 and returns 2097152, while 0x000101 ANDs to 0 and returns 0.
					if ((dataValue & 0x00808080) != 0)		// These bits must be zero, other bits are open
						return 2097152;

					return 0;
				}
		}

		return 0;
	}

	/// <summary>
	/// Label for the value column; NoteOff, program, song and other unlisted kinds return null, so
	/// callers must handle a missing label.
	/// </summary>
	public static string GetCategoryName(MidiControllerEventKind kind)
	{
		switch (kind)
		{
			case MidiControllerEventKind.Note:
				{
					return Strings.MidiMessages_Velocity;
				}

			case MidiControllerEventKind.Controller:
			case MidiControllerEventKind.ChannelPressure:
			case MidiControllerEventKind.ControllerButton:
			case MidiControllerEventKind.ControllerNonEdgeButton:
			case MidiControllerEventKind.ControllerSwitch:
			case MidiControllerEventKind.FineController:
				{
					return Strings.MidiMessages_Value;
				}

			case MidiControllerEventKind.RpnCoarse:
			case MidiControllerEventKind.RpnFine:
			case MidiControllerEventKind.NRpnCoarse:
			case MidiControllerEventKind.NRpnFine:
				{
					return Strings.MidiMessages_RpnValue;
				}

			case MidiControllerEventKind.MasterVolume:
				{
					return Strings.MidiMessages_VolumeMapping_Label;
				}

			case MidiControllerEventKind.MasterBalance:
				{
					return Strings.MidiMessages_Balance;
				}
		}

		return null;
	}

	/// <summary>
	/// Number of distinct values per kind; unlisted kinds return 0, and banked program change
	/// returns the same 2097152 as GetResolution's wildcard case.
	/// </summary>
	public static int GetValueCount(MidiControllerEventKind kind)
	{
		switch (kind)
		{
			case MidiControllerEventKind.Note:
			case MidiControllerEventKind.NoteOff:
			case MidiControllerEventKind.NoteSwitch:
				{
					return 128;
				}

			case MidiControllerEventKind.ProgramChange:
			case MidiControllerEventKind.SongSelect:
				{
					return 128;
				}

			case MidiControllerEventKind.BankedProgramChange:
				{
					return 2097152;
				}

			case MidiControllerEventKind.Controller:
			case MidiControllerEventKind.ControllerButton:
			case MidiControllerEventKind.ControllerNonEdgeButton:
			case MidiControllerEventKind.ControllerSwitch:
				{
					return 128;
				}

			case MidiControllerEventKind.FineController:
				{
					return 32;
				}

			case MidiControllerEventKind.RpnCoarse:
			case MidiControllerEventKind.RpnFine:
			case MidiControllerEventKind.NRpnCoarse:
			case MidiControllerEventKind.NRpnFine:
				{
					return 16383;
				}

			case MidiControllerEventKind.MasterVolume:
			case MidiControllerEventKind.MasterBalance:
				{
					return 128;
				}
		}

		return 0;
	}

	/// <summary>
	/// Names what the number field means: note and program kinds group by channel, controller kinds
	/// by controller number, RPN kinds by parameter number and the master kinds by output bus.
	/// Anything else returns null.
	/// </summary>
	public static string GetGroupName(MidiControllerEventKind kind)
	{
		switch (kind)
		{
			case MidiControllerEventKind.Note:
			case MidiControllerEventKind.NoteOff:
			case MidiControllerEventKind.NoteSwitch:
				{
					return Strings.MidiMessages_Channel;
				}

			case MidiControllerEventKind.ProgramChange:
			case MidiControllerEventKind.BankedProgramChange:
			case MidiControllerEventKind.SongSelect:
				{
					return Strings.MidiMessages_Channel;
				}

			case MidiControllerEventKind.Controller:
			case MidiControllerEventKind.ControllerButton:
			case MidiControllerEventKind.ControllerNonEdgeButton:
			case MidiControllerEventKind.ControllerSwitch:
			case MidiControllerEventKind.FineController:
				{
					return Strings.MidiMessages_ControllerNumber;
				}

			case MidiControllerEventKind.RpnCoarse:
			case MidiControllerEventKind.RpnFine:
			case MidiControllerEventKind.NRpnCoarse:
			case MidiControllerEventKind.NRpnFine:
				{
					return Strings.MidiMessages_RpnNumber;
				}

			case MidiControllerEventKind.MasterVolume:
			case MidiControllerEventKind.MasterBalance:
				{
					return Strings.MidiMessages_OutputBus;
				}
		}

		return null;
	}

	/// <summary>
	/// True for the ten listed kinds and false for every other kind, including notes, buttons,
	/// switches, programs, MMC, clock and SysEx.
	/// </summary>
	public static bool IsContinuous(MidiControllerEventKind kind)
	{
		switch (kind)
		{
			case MidiControllerEventKind.Controller:
			case MidiControllerEventKind.PitchBend:
			case MidiControllerEventKind.ChannelPressure:
			case MidiControllerEventKind.FineController:
			case MidiControllerEventKind.RpnCoarse:
			case MidiControllerEventKind.RpnFine:
			case MidiControllerEventKind.NRpnCoarse:
			case MidiControllerEventKind.NRpnFine:
			case MidiControllerEventKind.MasterVolume:
			case MidiControllerEventKind.MasterBalance:
				{
					return true;
				}
		}

		return false;
	}


	/// <summary>
	/// Defaults to true, so any kind not listed, including a newly added one, counts as a channel
	/// message. The master, MMC, SysEx, song select and clock kinds return false.
	/// </summary>
	public static bool IsChannelMessage(MidiControllerEventKind kind)
	{
		switch (kind)
		{
			case MidiControllerEventKind.MasterVolume:
			case MidiControllerEventKind.MasterBalance:

			case MidiControllerEventKind.MmcStop:
			case MidiControllerEventKind.MmcPlay:
			case MidiControllerEventKind.MmcDeferredPlay:
			case MidiControllerEventKind.MmcFastForward:
			case MidiControllerEventKind.MmcRewind:
			case MidiControllerEventKind.MmcRecordPunchIn:
			case MidiControllerEventKind.MmcRecordPunchOut:
			case MidiControllerEventKind.MmcRecordReady:
			case MidiControllerEventKind.MmcPause:
			case MidiControllerEventKind.MmcEject:
			case MidiControllerEventKind.MmcChase:
			case MidiControllerEventKind.MmcReset:
			case MidiControllerEventKind.SysEx:
			case MidiControllerEventKind.SongSelect:
			case MidiControllerEventKind.ClockStart:
			case MidiControllerEventKind.ClockContinue:
			case MidiControllerEventKind.ClockStop:
				{
					return false;
				}
		}

		return true;
	}
}
