/*
 * A value type for one MIDI message: a status byte, up to three data bytes, an optional SysEx
 * payload and a timestamp. It converts to and from the native MidiEvent, and it offers accessors
 * that mask data to 7 bits, factory methods and a readable ToString. A status of 0xF0 or above is
 * a system message, whose whole byte is the type. Below that, the high nibble is the type and the
 * low nibble is the channel.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

public struct MidiMessage
{
	public byte status;
	public byte data1;
	public byte data2;
	public byte data3;
	/// <summary>
	/// This is null when there is no payload; CreateSysEx stores the caller's array itself, so
	/// later changes to that array show through here.
	/// </summary>
	public byte[] sysExData;
	public uint timestamp;

	public MidiMessage(uint timestamp, byte status, byte data1, byte data2 = 0, byte data3 = 0)
	{
		this.status = status;
		this.data1 = data1;
		this.data2 = data2;
		this.data3 = data3;
		this.timestamp = timestamp;
		this.sysExData = null;
	}

	internal MidiMessage(MidiEvent ev)
	{
		status = ev.Status;
		data1 = ev.Data1;
		data2 = ev.Data2;
		data3 = ev.Data3;
		timestamp = ev.Timestamp;
		// The payload is copied into a managed array only when both the pointer and the length are
		// non-zero; otherwise sysExData stays null.
		if (ev.SysExData != IntPtr.Zero && ev.SysExLength != 0)
		{
			sysExData = new byte[(int)ev.SysExLength];
			Marshal.Copy(ev.SysExData, sysExData, 0, (int)ev.SysExLength);
			return;
		}
		sysExData = null;
	}

	internal MidiEvent ToNative()
	{
		MidiEvent ev = default(MidiEvent);
		ev.Status = status;
		ev.Data1 = data1;
		ev.Data2 = data2;
		ev.Data3 = data3;
		ev.Timestamp = timestamp;
		if (sysExData != null)
		{
			// The array is pinned only for the BlobAlloc call and freed right after, so
			// ev.SysExData holds BlobAlloc's result, not the pinned address.
			GCHandle handle = GCHandle.Alloc(sysExData, GCHandleType.Pinned);
			ev.SysExData = CoreInterop.BlobAlloc(handle.AddrOfPinnedObject(), sysExData.Length);
			ev.SysExLength = (uint)sysExData.Length;
			handle.Free();
		}
		else
		{
			ev.SysExData = IntPtr.Zero;
			ev.SysExLength = 0;
		}
		return ev;
	}

	public MidiMessageType GetMessageType()
	{
		// Example: 0xF8 stays 0xF8, while 0x93 (note on, channel index 3) maps to 0x90.
		if ((status & 0xF0) == 0xF0)
			return (MidiMessageType)status;
		return (MidiMessageType)(byte)(status & 0xF0);
	}

	public void SetMessageType(MidiMessageType type)
	{
		if (((byte)type & 0xF0) == 0xF0)
		{
			status = (byte)type;
			return;
		}
		// Channel messages keep the existing low nibble, so switching 0x93 to control change gives
		// 0xB3.
		status = (byte)((byte)type | status & 0x0F);
	}

	public int GetChannel()
	{
		// Data-range bytes below 0x80 and system messages have no channel and return -1.
		if (status < 0x80 || status >= 0xF0)
			return -1;
		return status & 0x0F;
	}

	public void SetChannel(int channel)
	{
		// The channel is not masked here, so callers must pass 0-15; CreatePitchBendMessage masks
		// it first.
		status = (byte)(status & 0xF0 | channel);
	}

	public int GetControlChangeNumber()
	{
		if (GetMessageType() == MidiMessageType.ControlChange)
			return data1 & 0x7F;
		return -1;
	}

	public void SetControlChangeNumber(int number)
	{
		SetMessageType(MidiMessageType.ControlChange);
		data1 = (byte)(number & 0x7F);
	}

	public int GetControlChangeValue()
	{
		if (GetMessageType() == MidiMessageType.ControlChange)
			return data2 & 0x7F;
		return -1;
	}

	public void SetControlChangeValue(int value)
	{
		// Unlike SetControlChangeNumber, this leaves the status unchanged.
		data2 = (byte)(value & 0x7F);
	}

	public int GetData1()
	{
		return data1 & 0x7F;
	}

	public void SetData1(int value)
	{
		data1 = (byte)(value & 0x7F);
	}

	public int GetData2()
	{
		return data2 & 0x7F;
	}

	public void SetData2(int value)
	{
		data2 = (byte)(value & 0x7F);
	}

	public int GetProgramNumber()
	{
		if (GetMessageType() == MidiMessageType.ProgramChange)
			return data1 & 0x7F;
		return -1;
	}

	public void SetProgramNumber(int program)
	{
		SetMessageType(MidiMessageType.ProgramChange);
		data1 = (byte)(program & 0x7F);
	}

	public int GetPitchBend()
	{
		// A 14-bit value with data2 as the high 7 bits: data1 0x00 and data2 0x40 give 8192, the
		// centre.
		return (data2 & 0x7F) << 7 | data1 & 0x7F;
	}

	public void SetPitchBend(int value)
	{
		SetMessageType(MidiMessageType.PitchBend);
		data1 = (byte)(value & 0x7F);
		data2 = (byte)(value >> 7 & 0x7F);
	}

	public bool IsNoteOn()
	{
		// A note on with velocity 0 counts as a note off, as MIDI defines.
		return GetMessageType() == MidiMessageType.NoteOn && GetData2() != 0;
	}

	public bool IsNoteOff()
	{
		return GetMessageType() == MidiMessageType.NoteOff || GetMessageType() == MidiMessageType.NoteOn && GetData2() == 0;
	}

	public bool IsControlChange()
	{
		return GetMessageType() == MidiMessageType.ControlChange;
	}

	public int GetControlChangeChecked()
	{
		if (!IsControlChange())
			throw new InvalidOperationException(StringTable2.GetString(-1952075358));
		// Returns the raw data1 byte, without the 7-bit mask that GetControlChangeNumber applies.
		return data1;
	}

	public static MidiMessage CreateNoteOn(int channel, int note, int velocity, uint timestamp)
	{
		return new MidiMessage(timestamp, (byte)(0x90 | channel & 0x0F), (byte)(note & 0x7F), (byte)(velocity & 0x7F), 0);
	}

	public static MidiMessage CreateNoteOff(int channel, int note, uint timestamp)
	{
		// Note off is encoded as a note on with velocity 0, so GetMessageType reports NoteOn while
		// IsNoteOff is true.
		return CreateNoteOn(channel, note, 0, timestamp);
	}

	public static MidiMessage CreateControlChange(int channel, int controller, int value, uint timestamp)
	{
		return new MidiMessage(timestamp, (byte)(0xB0 | channel & 0x0F), (byte)(controller & 0x7F), (byte)(value & 0x7F), 0);
	}

	public static MidiMessage CreateProgramChange(int channel, int program, uint timestamp)
	{
		return new MidiMessage(timestamp, (byte)(0xC0 | channel & 0x0F), (byte)(program & 0x7F), 0, 0);
	}

	public static MidiMessage CreateSysEx(byte[] data, uint timestamp)
	{
		MidiMessage message = new MidiMessage(timestamp, 0xF0, 0, 0, 0);
		message.sysExData = data;
		return message;
	}

	public static MidiMessage CreateMasterVolume(sbyte deviceId, short volume)
	{
		// Universal real-time SysEx framed by F0 and F7, with the 14-bit volume split into a low 7
		// bits then a high 7 bits; 0x3FFF gives 0x7F 0x7F.
		return CreateSysEx(new byte[] { 0xF0, 0x7F, (byte)(deviceId & 0x7F), 0x04, 0x01, (byte)(volume & 0x7F), (byte)(volume >> 7 & 0x7F), 0xF7 }, 0);
	}

	public static MidiMessage CreateMasterBalance(sbyte deviceId, short balance)
	{
		return CreateSysEx(new byte[] { 0xF0, 0x7F, (byte)(deviceId & 0x7F), 0x04, 0x02, (byte)(balance & 0x7F), (byte)(balance >> 7 & 0x7F), 0xF7 }, 0);
	}

	/// <summary>
	/// Starts from a zero status so SetPitchBend sets the type, then SetChannel adds the channel;
	/// only the low 14 bits of value survive.
	/// </summary>
	public static MidiMessage CreatePitchBendMessage(int channel, short value, uint timestamp)
	{
		MidiMessage message = default(MidiMessage);
		message.timestamp = timestamp;
		message.SetPitchBend(value);
		message.SetChannel(channel & 0x0F);
		return message;
	}

	public static MidiMessage CreateChannelPressure(int channel, int pressure, uint timestamp)
	{
		return new MidiMessage(timestamp, (byte)(0xD0 | channel & 0x0F), (byte)(pressure & 0x7F), 0, 0);
	}

	public static MidiMessage CreateSongSelect(int song, uint timestamp)
	{
		return new MidiMessage(timestamp, 0xF3, (byte)(song & 0x7F), 0, 0);
	}

	/// <summary>
	/// Shows at most 16 bytes separated by spaces, then a marker when there are more; a 20-byte
	/// payload prints 16 bytes and the marker.
	/// </summary>
	public string FormatBytes(byte[] bytes)
	{
		StringBuilder sb = new StringBuilder();
		int count = bytes.Length;
		if (count > 16)
			count = 16;
		for (int i = 0; i < count; i++)
		{
			if (i > 0)
				sb.Append(' ');
			sb.AppendFormat(StringTable2.GetString(-1952074167), bytes[i]);
		}
		if (bytes.Length > 16)
			sb.AppendFormat(StringTable2.GetString(-1952086929));
		return sb.ToString();
	}

	public override string ToString()
	{
		switch (GetMessageType())
		{
			case MidiMessageType.NoteOn:
				// A note on with velocity 0 uses a separate format, matching IsNoteOff; channels
				// are shown one-based.
				if (GetData2() == 0)
					return string.Format(StringTable2.GetString(-1952074116), GetChannel() + 1, GetData1(), NoteNameFormatter.FormatNote(GetData1()), GetData2());
				return string.Format(StringTable2.GetString(-1952074228), GetChannel() + 1, GetData1(), NoteNameFormatter.FormatNote(GetData1()), GetData2());

			case MidiMessageType.NoteOff:
				return string.Format(StringTable2.GetString(-1952074020), GetChannel() + 1, GetData1(), NoteNameFormatter.FormatNote(GetData1()));

			case MidiMessageType.PolyPressure:
				return string.Format(StringTable2.GetString(-1952073996), GetChannel() + 1, GetData1(), NoteNameFormatter.FormatNote(GetData1()), GetData2());

			case MidiMessageType.ControlChange:
				return string.Format(StringTable2.GetString(-1952074108), GetChannel() + 1, GetControlChangeNumber(), GetControlChangeValue());

			case MidiMessageType.ProgramChange:
				return string.Format(StringTable2.GetString(-1952073890), GetChannel() + 1, GetProgramNumber());

			case MidiMessageType.ChannelPressure:
				// Channel pressure prints the raw data1 byte.
				return string.Format(StringTable2.GetString(-1952073864), GetChannel() + 1, data1);

			case MidiMessageType.PitchBend:
				return string.Format(StringTable2.GetString(-1952073958), GetChannel() + 1, GetPitchBend());

			case MidiMessageType.SongSelect:
				return string.Format(StringTable2.GetString(-1952073932), data1);

			case MidiMessageType.SysEx:
				if (sysExData != null)
					return string.Format(StringTable2.GetString(-1952073772), sysExData.Length, FormatBytes(sysExData));
				return StringTable2.GetString(-1952073789);

			// Any other type prints the raw status and all three data bytes.
			default:
				return string.Format(StringTable2.GetString(-1952073747), status, data1, data2, data3);
		}
	}
}
