/*
 * Holds the settings of a MIDI filter rule that works with two banks of controllers, A and B, and
 * describes them in one summary line. Each bank has a controller list, a base and a multiplier.
 * The rule also has an output event type, a controller number and a channel mask. Each setter
 * stores its value and passes it with a numeric id to SetValueAndNotify. The two controller lists
 * have no backing field: they are written through SetValueAndNotify and read back through
 * GetStringOption. GetTitle builds the summary and uses GetEventTypeName and UsesEventController
 * to describe the output event.
 */
using GuiKit.Forms;
using PetaJson;
using System;
using System.Linq;
using System.Text;

internal sealed class ButtonBankFilterItem : MidiFilterItem
{
	/// <summary>
	/// Defaults turn on all 16 channel bits, set each bank to base 0 and multiplier 1, and choose
	/// BankSelectProgramChange as the output event.
	/// </summary>
	public ButtonBankFilterItem()
		: base(Cantabile.Core.MidiFilterItemType.ButtonBank)
	{
		ChannelMask = 0xffff;
		BankABase = 0;
		BankAMultiplier = 1;
		BankBBase = 0;
		BankBMultiplier = 1;
		EventType = MidiEventType.BankSelectProgramChange;
		EventController = -1;
	}

	uint _channelMask;
	[Configurable("channelMask")]
	public uint ChannelMask
	{
		get { return _channelMask; }
		// The field is assigned inside the argument, so the getter already returns the new value
		// when the notification runs.
		set { SetValueAndNotify(3, _channelMask = value); }
	}

	[Configurable("bankAControllers")]
	public string BankAControllers
	{
		get { return GetStringOption(61, 0); }
		set { SetValueAndNotify(60, value); }
	}

	int _bankABase;
	[Configurable("bankABase")]
	public int BankABase
	{
		get { return _bankABase; }
		set { SetValueAndNotify(62, _bankABase = value); }
	}

	int _bankAMultiplier;
	[Configurable("bankAMultiplier")]
	public int BankAMultiplier
	{
		get { return _bankAMultiplier; }
		set { SetValueAndNotify(63, _bankAMultiplier = value); }
	}

	[Configurable("bankBControllers")]
	public string BankBControllers
	{
		get { return GetStringOption(65, 0); }
		set { SetValueAndNotify(64, value); }
	}

	int _bankBBase;
	[Configurable("bankBBase")]
	public int BankBBase
	{
		get { return _bankBBase; }
		set { SetValueAndNotify(66, _bankBBase = value); }
	}

	int _bankBMultiplier;
	[Configurable("bankBMultiplier")]
	public int BankBMultiplier
	{
		get { return _bankBMultiplier; }
		set { SetValueAndNotify(67, _bankBMultiplier = value); }
	}

	MidiEventType _eventType;
	[Configurable("eventType")]
	public MidiEventType EventType
	{
		get { return _eventType; }
		// The enum goes to the notification as its underlying int, so BankSelect is sent as 2.
		set { SetValueAndNotify(68, (int)(_eventType = value)); }
	}

	int _eventController;
	[Configurable("eventController")]
	public int EventController
	{
		get { return _eventController; }
		set { SetValueAndNotify(69, _eventController = value); }
	}

	public enum MidiEventType
	{
		BankSelectProgramChange = 0,
		ProgramChange = 1,
		BankSelect = 2,
		Controller = 3,
		RPNCoarse = 4,
		RPNFine = 5,
		NRPNCoarse = 6,
		NRPNFine = 7,
	}

	/// <summary>
	/// Throws ArgumentException for any value outside the eight enum members, and GetTitle calls
	/// this too.
	/// </summary>
	public static string GetEventTypeName(MidiEventType eventType)
	{
		switch (eventType)
		{
			case MidiEventType.BankSelectProgramChange:
				return LC.Midi_EventType_BSPC;
			case MidiEventType.ProgramChange:
				return LC.Midi_EventType_PC;
			case MidiEventType.BankSelect:
				return LC.Midi_EventType_BS;
			case MidiEventType.Controller:
				return LC.Midi_EventType_Cxx;
			case MidiEventType.RPNCoarse:
				return LC.Midi_EventType_RPNc;
			case MidiEventType.RPNFine:
				return LC.Midi_EventType_RPNf;
			case MidiEventType.NRPNCoarse:
				return LC.Midi_EventType_NRPNc;
			case MidiEventType.NRPNFine:
				return LC.Midi_EventType_NRPNf;
			default:
				throw new ArgumentException();
		}
	}

	/// <summary>
	/// Only the controller, RPN and NRPN kinds take a controller number; GetTitle prints
	/// EventController only when this returns true.
	/// </summary>
	public static bool UsesEventController(MidiEventType eventType)
	{
		switch (eventType)
		{
			case MidiEventType.BankSelectProgramChange:
			case MidiEventType.ProgramChange:
			case MidiEventType.BankSelect:
				return false;
			case MidiEventType.Controller:
			case MidiEventType.RPNCoarse:
			case MidiEventType.RPNFine:
			case MidiEventType.NRPNCoarse:
			case MidiEventType.NRPNFine:
				return true;
			default:
				throw new ArgumentException();
		}
	}

	public override string GetTitle()
	{
		// With a zero mask, or with both controller lists empty, the short "no button bank" text
		// is returned in place of a summary.
		if (_channelMask == 0 || (string.IsNullOrEmpty(BankAControllers) && string.IsNullOrEmpty(BankBControllers)))
			return LC.Midi_NoButtonBank;

		StringBuilder sb = new StringBuilder();
		sb.Append(LC.Midi_ButtonBankSummary);
		if (!string.IsNullOrEmpty(BankAControllers))
		{
			sb.Append(LC.Midi_ButtonBankSummary_BankA);
			// A zero base uses the format that shows only the controllers; any other base also
			// prints the base. For example, base 0 with multiplier 1 prints just the controller
			// list.
			if (_bankABase == 0)
				sb.AppendFormat(StringTable2.GetString(-1952078620), BankAControllers);
			else
				sb.AppendFormat(StringTable2.GetString(-1952072734), BankAControllers, _bankABase);
			// The multiplier is printed only when it differs from 1, so the default values add
			// nothing to the title.
			if (_bankAMultiplier != 1)
				sb.AppendFormat(StringTable2.GetString(-1952072814), _bankAMultiplier);
		}

		if (!string.IsNullOrEmpty(BankBControllers))
		{
			sb.Append(LC.Midi_ButtonBankSummary_BankB);
			if (_bankBBase == 0)
				sb.AppendFormat(StringTable2.GetString(-1952078620), BankBControllers);
			else
				sb.AppendFormat(StringTable2.GetString(-1952072734), BankBControllers, _bankBBase);
			if (_bankBMultiplier != 1)
				sb.AppendFormat(StringTable2.GetString(-1952072814), _bankBMultiplier);
		}

		sb.Append(LC.Midi_ButtonBankSummary_2);
		sb.Append(GetEventTypeName(_eventType));
		// For Controller the number is appended, but for ProgramChange it is not, since that type
		// takes no controller.
		if (UsesEventController(_eventType))
		{
			sb.AppendFormat(StringTable2.GetString(-1952072782), _eventController);
		}
		// The mask is shown through FormatByteValue at the end of the summary.
		sb.AppendFormat(LC.Midi_ChannelMaskSummary_2, MidiFilterItem.FormatByteValue(_channelMask));
		return sb.ToString();
	}
}
